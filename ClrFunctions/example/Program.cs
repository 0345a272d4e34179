// Does SQL Server's part: calls the CLR function on the two arguments and prints the result.
if (args.Length != 2)
{
    System.Console.WriteLine("usage: example STRING PATTERN");
    return;
}
System.Console.WriteLine(ClrFunctions.RegexIsMatch(args[0], args[1]));
