/*
 * Downloads user effect files from a remote share. On Loaded, LoadRemoteListAsync fetches
 * list.xml, turns every element named "effect" at any depth into a RemoteEffectItem row sorted by
 * name, and binds the rows to RemoteList. DownloadButton_OnClick places the selected row's File
 * inside the user effects directory, refuses paths that would fall outside it, downloads the text
 * and writes it there. On success it sets DownloadedFileName and closes with DialogResult true.
 * Network and parse errors show a message box and leave the window open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using CALDAFEN.MouseEffects.Core;

namespace CALDAFEN.MouseEffects.UI.Windows.Effects;

public partial class ImportEffectsWindow : Window
{
    // Where we fetch the list and files from
    private const string BaseUrl = "https://share.effects-host.example/CALDAFEN.MouseEffects/UserEffects/";

    /// <summary>
    /// Full path of the user effects folder; the constructor creates it so the later write has a
    /// target.
    /// </summary>
    private readonly string _userDir;
    /// <summary>
    /// Set only after a successful write, and stays null when the window closes any other way.
    /// </summary>
    public string? DownloadedFileName { get; private set; }

    public ImportEffectsWindow()
    {
        InitializeComponent();

        _userDir = SettingsStorage.UserEffectsDirectory;
        Directory.CreateDirectory(_userDir);

        Loaded += ImportEffectsWindow_Loaded;
    }

    private async void ImportEffectsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadRemoteListAsync();
    }

    /// <summary>
    /// The list is cleared first, so a failed or empty fetch shows no stale rows; a blank response
    /// returns without any message.
    /// </summary>
    private async Task LoadRemoteListAsync()
    {
        RemoteList.ItemsSource = null;
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var xmlText = await client.GetStringAsync(BaseUrl + "list.xml");
            if (string.IsNullOrWhiteSpace(xmlText)) return;

            var doc = XDocument.Parse(xmlText);
            var items = new List<RemoteEffectItem>();

            // Поддерживаем оба варианта: <effects><effect>..</effect></effects> или <effect>..</effect>
            var effectNodes = doc.Descendants().Where(n => n.Name.LocalName.Equals("effect", StringComparison.OrdinalIgnoreCase));

            foreach (var node in effectNodes)
            {
                // A child element wins over an attribute of the same name; matching ignores case
                // and namespace.
                var name = GetChildValue(node, "name");
                var file = GetChildValue(node, "file");
                var version = GetChildValue(node, "version");
                var description = GetChildValue(node, "description");

                // атрибуты как запасной вариант
                if (string.IsNullOrWhiteSpace(name)) name = node.Attribute("name")?.Value ?? string.Empty;
                if (string.IsNullOrWhiteSpace(file)) file = node.Attribute("file")?.Value ?? string.Empty;
                if (string.IsNullOrWhiteSpace(version)) version = node.Attribute("version")?.Value ?? string.Empty;
                if (string.IsNullOrWhiteSpace(description)) description = node.Attribute("description")?.Value ?? string.Empty;

                // Rows are added even when name or file came out empty.
                items.Add(new RemoteEffectItem
                {
                    Name = name,
                    File = file,
                    Version = version,
                    Description = description
                });
            }

            RemoteList.ItemsSource = items.OrderBy(i => i.Name).ToList();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Failed to get remote list: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Looks only at direct children and returns the text of the first match, or an empty string
    /// when none matches.
    /// </summary>
    private static string GetChildValue(XElement node, string childName)
    {
        try
        {
            return node.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(childName, StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private async void DownloadButton_OnClick(object sender, RoutedEventArgs e)
    {
        var selected = RemoteList.SelectedItem;
        if (!(selected is RemoteEffectItem item)) return;

        try
        {
            // Trimming the separator and then appending one makes a sibling folder such as
            // "UserEffects2" fail the prefix test. A value like "..\\x" or an absolute path
            // resolves outside and is refused. An empty File resolves to the folder itself and is
            // refused as well.
            var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_userDir));
            var destPath = Path.GetFullPath(Path.Combine(baseDir, item.File));
            if (!destPath.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Invalid effect file name.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The URL uses the same raw File string that passed the path check above.
            var url = BaseUrl + item.File;
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            var content = await client.GetStringAsync(url);
            if (string.IsNullOrWhiteSpace(content))
            {
                MessageBox.Show(this, "Empty response from server.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Any existing file of the same name is overwritten.
            File.WriteAllText(destPath, content);

            DownloadedFileName = item.File;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Failed to download effect: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// DialogResult stays unset, so ShowDialog returns false and DownloadedFileName stays null.
    /// </summary>
    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private class RemoteEffectItem
    {
        public string Name { get; set; } = string.Empty;
        public string File { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}
