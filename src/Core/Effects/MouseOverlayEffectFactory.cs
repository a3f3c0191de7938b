/*
 * Maps an OverlayEffectKind to a new effect instance, and any unlisted kind falls back to Trail.
 * In the shown cases, only Trail and the user path receive the Direct2D factory. For the User
 * kind, a particle-type definition is chosen in a fixed order: the one passed in, then the file
 * named in Trail settings, then active.json, then GalaxySpiral.json in the user effects folder.
 * Trail is used when none of these qualifies.
 */
using System;
using System.IO;
using CALDAFEN.MouseEffects.Core.Effects.Settings;
using CALDAFEN.MouseEffects.Core.Effects.UserEffects;

namespace CALDAFEN.MouseEffects.Core.Effects
{
    /// <summary>创建效果实例；需要 Direct2D 工厂的实现会使用传入参数。</summary>
    public static class MouseOverlayEffectFactory
    {
        /// <summary>
        /// Shorthand with no user definition, so a User kind is resolved purely from files.
        /// </summary>
        public static IMouseOverlayEffect Create(OverlayEffectKind kind, SharpDX.Direct2D1.Factory1 factory)
            => Create(kind, factory, null, null);

        public static IMouseOverlayEffect Create(OverlayEffectKind kind, SharpDX.Direct2D1.Factory1 factory, UserEffects.EffectDefinition userDef, string sourcePath)
            => kind switch
            {
                OverlayEffectKind.Trail     => new TrailOverlayEffect(factory),
                OverlayEffectKind.Smoke     => new SmokeOverlayEffect(),
                OverlayEffectKind.Mirage    => new MirageOverlayEffect(),
                OverlayEffectKind.Sand      => new SandOverlayEffect(),
                OverlayEffectKind.Snow      => new SnowOverlayEffect(),
                OverlayEffectKind.FocusShade => new FocusShadeOverlayEffect(),
                OverlayEffectKind.Ruler => new RulerOverlayEffect(),
                OverlayEffectKind.User      => CreateUserEffect(factory, userDef, sourcePath),
                _                           => new TrailOverlayEffect(factory),
            };

        private static IMouseOverlayEffect CreateUserEffect(SharpDX.Direct2D1.Factory1 factory, UserEffects.EffectDefinition userDef, string sourcePath)
        {
            // Makes sure the user effects folder exists; CreateDirectory does nothing when it
            // already does.
            string dir = SettingsStorage.UserEffectsDirectory;
            Directory.CreateDirectory(dir);

            // 使用传入的定义（如果来自 UI 预览）
            if (userDef != null)
            {
                // A missing type counts as particle, and the comparison ignores case and
                // surrounding spaces. A definition of another type falls through to the file
                // lookups.
                string type = userDef.Type?.Trim().ToLowerInvariant() ?? "particle";
                if (type == "particle")
                {
                    return new UserEffects.FormulaBasedEffect(userDef, sourcePath);
                }
            }

            UserEffects.EffectDefinition def = null;

            // 强制读取 Settings 中标记的执行文件路径，不管它叫什么
            if (!string.IsNullOrWhiteSpace(Settings.TrailSettings.ActiveUserEffectFile))
            {
                // Path.Combine returns the setting unchanged when it is an absolute path, so this
                // file may lie outside the folder.
                string activePath = Path.Combine(dir, Settings.TrailSettings.ActiveUserEffectFile);
                if (File.Exists(activePath))
                {
                    // A null result or a non-particle type moves on to the next candidate.
                    def = UserEffects.EffectLoader.LoadFromFile(activePath);
                    if (def != null)
                    {
                        string t = def.Type?.Trim().ToLowerInvariant() ?? "particle";
                        if (t == "particle") return new UserEffects.FormulaBasedEffect(def, activePath);
                    }
                }
            }

            // 兼容保底
            string activeFallbackPath = Path.Combine(dir, "active.json");
            if (File.Exists(activeFallbackPath))
            {
                def = UserEffects.EffectLoader.LoadFromFile(activeFallbackPath);
                if (def != null)
                {
                    string t = def.Type?.Trim().ToLowerInvariant() ?? "particle";
                    if (t == "particle") return new UserEffects.FormulaBasedEffect(def, activeFallbackPath);
                }
            }

            string defaultPath = Path.Combine(dir, "GalaxySpiral.json");
            if (File.Exists(defaultPath))
            {
                def = UserEffects.EffectLoader.LoadFromFile(defaultPath);
                if (def != null)
                {
                    string t = def.Type?.Trim().ToLowerInvariant() ?? "particle";
                    if (t == "particle") return new UserEffects.FormulaBasedEffect(def, defaultPath);
                }
            }

            // Reached when no candidate file exists, loads, or is of particle type.
            return new TrailOverlayEffect(factory);
        }
    }
}
