// IXVONOR
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Text.RegularExpressions;
public class ClrFunctions
{
    [SqlFunction()]
    public static bool RegexIsMatch(string ValidString, string ValidPatten)
    {
        // SQL NULL input or pattern arrives as null and gives false; no partial-match anchoring is added.
        if (ValidString != null && ValidPatten != null && Regex.IsMatch(ValidString, ValidPatten))
        {
            return true;
        }
        return false;
    }
};
