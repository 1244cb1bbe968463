using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Selbevex.Services;

/// <summary>
/// Discovers services — the user's own code — from plugin folders and hands them
/// back ready to register:
///
/// <list type="bullet">
/// <item>A service is a type implementing <see cref="IMuzeService"/> with a public
/// parameterless constructor. Anything else in the folder is skipped silently.</item>
/// <item>An assembly that will not load, or a type that will not construct, costs
/// only itself. One bad service must not take the rest of the session with it.</item>
/// <item>Re-scanning is idempotent, and an assembly already on board is never
/// re-loaded, so a second type in one file is still seen the first time.</item>
/// </list>
///
/// <para>The loader only <i>discovers</i>. Registering the services is left to the
/// caller — that keeps this testable and keeps dead services honestly dead.</para>
/// </summary>
public static class ServicePluginLoader
{
    /// <summary>The plugin folder's name, beside the executable.</summary>
    public const string FolderName = "services";

    public static IReadOnlyList<IMuzeService> Discover(
        IEnumerable<string> folders, System.Action<string>? log = null)
    {
        var found = new List<IMuzeService>();

        // A browser has no reflection of third-party code to do.
        if (OperatingSystem.IsBrowser()) return found;

        // Seeded with the names of assemblies already in the domain, so a plugin file named like
        // one of them is never loaded twice. Case is ignored to match file names on Windows.
        var seen = new HashSet<string>(
            System.AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetName().Name ?? "").Where(n => n.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        foreach (string folder in folders)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;

            foreach (string path in Directory.EnumerateFiles(folder, "*.dll"))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                // The file name stands in for the assembly name. When two folders hold the same
                // name, the earlier folder wins.
                if (seen.Contains(name)) continue;

                try
                {
                    Assembly assembly = Assembly.LoadFrom(path);
                    // Marked only after a successful load, so a same-named file in a later folder
                    // still gets its try.
                    seen.Add(name);

                    int before = found.Count;
                    // Construct runs lazily, so errors it does not catch itself surface here,
                    // inside the try.
                    foreach (IMuzeService service in Construct(assembly, log)) found.Add(service);

                    if (found.Count > before)
                        log?.Invoke($"[services] loaded {found.Count - before} service(s) from {name}");
                }
                catch (System.Exception ex)
                {
                    log?.Invoke("[services] could not load plugin " + name + ": " + ex.Message);
                }
            }
        }

        return found;
    }

    private static IEnumerable<IMuzeService> Construct(Assembly assembly, System.Action<string>? log)
    {
        System.Type[] types;
        try { types = assembly.GetTypes(); }
        catch (ReflectionTypeLoadException rtl)
        {
            // Failed types come back as null entries. The loaded ones are kept so the good
            // services still run, e.g. "2 of 9 types failed".
            types = rtl.Types.Where(t => t is not null).ToArray()!;
            string reasons = string.Join("; ",
                rtl.LoaderExceptions.Where(e => e is not null).Select(e => e!.Message).Distinct());
            log?.Invoke($"[services] {assembly.GetName().Name}: " +
                $"{rtl.Types.Count(t => t is null)} of {rtl.Types.Length} types failed to load"
                + (reasons.Length > 0 ? " — " + reasons : string.Empty));
        }

        foreach (System.Type type in types)
        {
            if (!typeof(IMuzeService).IsAssignableFrom(type)) continue;
            // IsPublic is false for nested types, so a nested service class is skipped.
            if (type.IsAbstract || type.IsInterface || !type.IsPublic) continue;
            if (type.GetConstructor(System.Type.EmptyTypes) is null) continue;

            IMuzeService? service = null;
            try
            {
                service = (IMuzeService?)System.Activator.CreateInstance(type);
            }
            catch (System.Exception ex)
            {
                log?.Invoke("[services] " + type.FullName + " would not construct: " + ex.Message);
            }

            // Yielding stays outside the try because C# forbids yield return in a try that has a
            // catch.
            if (service is not null) yield return service;
        }
    }
}
