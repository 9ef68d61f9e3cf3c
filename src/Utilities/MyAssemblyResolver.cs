/*
 * Serves an assembly that is embedded as a manifest resource of this assembly. The static
 * constructor hooks the domain's resource and assembly resolve events, then calls Assembly.Load
 * with the resource name. That load goes through CurrentDomain_AssemblyResolve, which reads the
 * resource and loads the assembly from bytes. EnsureLoaded does nothing itself, but calling it
 * runs the static constructor on first use.
 */
using System;
using System.IO;
using System.Reflection;

namespace Alvario.Modules.Uninstall.Utilities;

internal class MyAssemblyResolver
{
    private static readonly Assembly attachedAssembly;

    static MyAssemblyResolver()
    {
        // Both handlers are attached before the load below, so that load can be answered by
        // CurrentDomain_AssemblyResolve.
        AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(CurrentDomain_ResourceResolve);
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

        var thisAssembly = Assembly.GetExecutingAssembly();
        
        var resourceName = GetResourceName(thisAssembly);
        
        MyAssemblyResolver.attachedAssembly = Assembly.Load(resourceName);
    }

    internal static void EnsureLoaded()
    {
    }

    private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        var executingAssembly = Assembly.GetExecutingAssembly();
        var resourceName = GetResourceName(executingAssembly);

        if(args.Name.StartsWith(resourceName))
        {
            using Stream stream = executingAssembly.GetManifestResourceStream(resourceName);

            // Reads the bytes from the stream through ResourceDataReader with the argument 97L;
            // the result is loaded as a raw assembly image.
            var block = ResourceDataReader.ReadBytes(97L, stream);

            return Assembly.Load(block);
        }

        // Null lets the runtime go on resolving any other assembly name.
        return null;
    }

    private static string GetResourceName(Assembly thisAssembly)
    {
        var baseName = thisAssembly.FullName;
            var index = baseName.IndexOf(value: ',');
            
            if(index >= 0)
            {
                baseName = baseName.Substring(startIndex: 0, index);
            }

            // Example: a full name "Foo, Version=…" gives "Foo&". The same string names the
            // resource and is the prefix matched against requested assembly names.
            return $"{baseName}&";
    }

    private static Assembly CurrentDomain_ResourceResolve(
        object sender,
        ResolveEventArgs args)
    {
        // Returns the attached assembly only if it has a resource with exactly the requested name,
        // and null otherwise.
        if(MyAssemblyResolver.attachedAssembly != null)
        {
            foreach(var resourceName in MyAssemblyResolver.attachedAssembly.GetManifestResourceNames())
            {
                if(resourceName == args.Name)
                {
                    return MyAssemblyResolver.attachedAssembly;
                }
            }

            return null;
         }
         // This is reached only while attachedAssembly is null, so it returns null.
         return MyAssemblyResolver.attachedAssembly;
    }
}
