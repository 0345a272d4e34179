// IXVONOR
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Text.RegularExpressions;
public class ClrFunctions
{
    [SqlFunction()]
    public static bool RegexIsMatch(string ValidString, string ValidPatten)
    {
        // Null input or pattern makes Regex.IsMatch throw; no partial-match anchoring is added.
        if (Regex.IsMatch(ValidString, ValidPatten))
        {
            return true;
        }
        return false;
    }
};
