/*
 * Attribute that takes one string, discards it and holds no data.
 */
namespace Alvario.Modules.Uninstall.Utilities;

internal class AssemblyInfoAttribute : System.Attribute
{
    public AssemblyInfoAttribute(string str) { }
}
