namespace Alvario.Common.Uninstall.Parser;

using System.Text.RegularExpressions;

public static class ProgramNameParser
{
    private static readonly Regex NoiseRegex = new Regex(
        @"\([^)]*\)|\[[^\]]*\]|(?<!\S)v?\d+(\.\d+)+\S*|\b(x86|x64|32-bit|64-bit)(?![\w-])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex SpacesRegex = new Regex(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// The name without version numbers, bitness words and bracketed parts, spaces folded: for
    /// example "7-Zip 19.00 (x64)" gives "7-Zip".
    /// </summary>
    public static string ClearProgramName(string programName)
    {
        if (string.IsNullOrEmpty(programName))
        {
            return string.Empty;
        }

        return SpacesRegex.Replace(NoiseRegex.Replace(programName, " "), " ").Trim();
    }
}
