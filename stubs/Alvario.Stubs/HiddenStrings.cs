// Stand-in for the maker's hidden string table: it gives the number as decimal text and decodes
// nothing.
namespace Alvario.SUC;

using System.Globalization;

public static class A
{
    public static class ce184c0457aa6066436297f70c2a8e3ca
    {
        public static string cc66d88d31806e4b79aee7f101e3721bb(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }
}
