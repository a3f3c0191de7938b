/*
 * Evaluates formula strings to floats with NCalc, reading per-particle values from a name-to-value
 * context. Callers set variables with SetVariable and then call Evaluate; each distinct string is
 * parsed into an Expression once, cached, and given handlers that supply the built-in functions
 * and look names up in the context at evaluation time, so a cached expression sees the latest
 * variable values. Empty input, a null result or any exception yields 0 instead of an error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using NCalc;

namespace CALDAFEN.MouseEffects.Core.Effects.UserEffects
{
    /// <summary>
    /// A mathematical formula parser & evaluator wrapper that caches Expression objects
    /// and registers standard mathematical and random parameter functions.
    /// </summary>
    internal sealed class FormulaEvaluator
    {
        // Thread-local random for threads evaluating in parallel.
        private static readonly ThreadLocal<Random> _rnd = new ThreadLocal<Random>(() => new Random());

        // Dictionary of current contextual variables (per-particle).
        private readonly ConcurrentDictionary<string, object> _context = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // Cache of parsed NCalc Expressions for high performance under high FPS.
        private readonly ConcurrentDictionary<string, Expression> _cache = new ConcurrentDictionary<string, Expression>();

        public FormulaEvaluator()
        {
        }

        /// <summary>
        /// Overwrites any earlier value of the same name, matched ignoring case; every expression
        /// of this instance shares the context, so a value stays visible until it is replaced or
        /// cleared.
        /// </summary>
        public void SetVariable(string name, object value)
        {
            _context[name] = value;
        }

        public void ClearVariables()
        {
            _context.Clear();
        }

        /// <summary>
        /// Runs once per cached Expression; both handlers close over this instance, so the
        /// expression reads this evaluator's context and the calling thread's Random.
        /// </summary>
        private void AttachHandlers(Expression expr)
        {
            // 1. Evaluate Functions (random, sin, cos, lerp, noise, clamp, abs, min, max, randseed)
            expr.EvaluateFunction += (name, args) =>
            {
                // Function names match ignoring case, so RANDOM(1) and random(1) behave alike;
                // names outside the switch leave Result unset.
                string funcName = name.ToLowerInvariant();
                // Each thread gets its own Random, because a System.Random instance is not safe to
                // share between threads.
                var random = _rnd.Value;

                switch (funcName)
                {
                    case "random":
                        // Two arguments give a value in [min, max): with NextDouble 0.25,
                        // random(2, 4) gives 0.25 * 2 + 2 = 2.5. One argument gives [0, max) and
                        // none gives [0, 1).
                        if (args.Parameters != null && args.Parameters.Length == 2)
                        {
                            double min = Convert.ToDouble(args.Parameters[0].Evaluate());
                            double max = Convert.ToDouble(args.Parameters[1].Evaluate());
                            args.Result = random.NextDouble() * (max - min) + min;
                        }
                        else if (args.Parameters != null && args.Parameters.Length == 1)
                        {
                            double max = Convert.ToDouble(args.Parameters[0].Evaluate());
                            args.Result = random.NextDouble() * max;
                        }
                        else
                        {
                            args.Result = random.NextDouble();
                        }
                        break;
                    case "sin":
                        args.Result = Math.Sin(Convert.ToDouble(args.Parameters[0].Evaluate()));
                        break;
                    case "cos":
                        args.Result = Math.Cos(Convert.ToDouble(args.Parameters[0].Evaluate()));
                        break;
                    // t is not clamped: lerp(10, 0, 0.25) gives 7.5, while t = 2 gives -10.
                    case "lerp":
                        double a = Convert.ToDouble(args.Parameters[0].Evaluate());
                        double b = Convert.ToDouble(args.Parameters[1].Evaluate());
                        double t = Convert.ToDouble(args.Parameters[2].Evaluate());
                        args.Result = a + (b - a) * t;
                        break;
                    // Applies the upper bound first, so clamp(5, 0, 3) gives 3 and clamp(-1, 0, 3)
                    // gives 0; when min exceeds max the result is min.
                    case "clamp":
                        double val = Convert.ToDouble(args.Parameters[0].Evaluate());
                        double minVal = Convert.ToDouble(args.Parameters[1].Evaluate());
                        double maxVal = Convert.ToDouble(args.Parameters[2].Evaluate());
                        args.Result = Math.Max(minVal, Math.Min(maxVal, val));
                        break;
                    case "abs":
                        args.Result = Math.Abs(Convert.ToDouble(args.Parameters[0].Evaluate()));
                        break;
                    case "min":
                        args.Result = Math.Min(Convert.ToDouble(args.Parameters[0].Evaluate()), Convert.ToDouble(args.Parameters[1].Evaluate()));
                        break;
                    case "max":
                        args.Result = Math.Max(Convert.ToDouble(args.Parameters[0].Evaluate()), Convert.ToDouble(args.Parameters[1].Evaluate()));
                        break;
                    case "noise":
                        // noise(val) or noise(x, seed) - providing basic 1D value noise when called with params
                        if (args.Parameters != null && args.Parameters.Length == 1)
                        {
                            double x = Convert.ToDouble(args.Parameters[0].Evaluate());
                            double noiseVal = Math.Sin(x) * 43758.5453;
                            args.Result = noiseVal - Math.Floor(noiseVal);
                        }
                        else if (args.Parameters != null && args.Parameters.Length == 2)
                        {
                            double x = Convert.ToDouble(args.Parameters[0].Evaluate());
                            double seed = Convert.ToDouble(args.Parameters[1].Evaluate());
                            double noiseVal = Math.Sin(x * 12.9898 + seed * 78.233) * 43758.5453;
                            args.Result = noiseVal - Math.Floor(noiseVal);
                        }
                        else
                        {
                            args.Result = random.NextDouble();
                        }
                        break;
                    case "randseed":
                        // Uses the same fractional-sine step with fixed offsets, so equal seeds
                        // give equal results in [0, 1), and a call without arguments acts as seed
                        // 0.
                        double baseSeed = 0;
                        if (args.Parameters != null && args.Parameters.Length >= 1)
                        {
                            baseSeed = Convert.ToDouble(args.Parameters[0].Evaluate());
                        }
                        double r = Math.Sin(baseSeed * 12.9898 + 78.233) * 43758.5453;
                        args.Result = r - Math.Floor(r);
                        break;
                }
            };

            // 2. Evaluate Parameters (age, lifetime, seed, etc.)
            expr.EvaluateParameter += (name, args) =>
            {
                // Names missing from the context are left unresolved by this handler.
                if (_context.TryGetValue(name, out object val))
                {
                    args.Result = val;
                }
            };
        }

        public float Evaluate(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression)) return 0f;

            try
            {
                // Parse each expression once and reuse it from the cache.
                var expr = _cache.GetOrAdd(expression, (exprStr) =>
                {
                    // The key is the exact formula text, so strings differing only in spacing or
                    // case are cached separately; on concurrent first use GetOrAdd may run this
                    // factory more than once but keeps one Expression.
                    Expression e = new Expression(exprStr, EvaluateOptions.IgnoreCase);
                    AttachHandlers(e);
                    return e;
                });

                // The handlers read the context now, so the current particle's variables must be
                // set before this call.
                object result = expr.Evaluate();
                if (result == null) return 0f;

                // Cast result to float with culture-invariant parsing.
                // Avoids comma decimal-separator parsing breakage in non-English cultures.
                switch (result)
                {
                    case float f: return f;
                    case double d: return (float)d;
                    case int i: return i;
                    case long l: return l;
                    case decimal m: return (float)m;
                    case string s:
                        if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                        {
                            return parsed;
                        }
                        break;
                }

                // Other types, such as a bool from a comparison, go through Convert.ToSingle; a
                // string the invariant parse rejects is tried here again, and if that throws the
                // catch returns 0.
                return Convert.ToSingle(result);
            }
            catch
            {
                return 0f;
            }
        }
    }
}
