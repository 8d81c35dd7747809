// Stand-in for Telnolia.AutoUpgrade.Core.Test.exe, the app that the launcher starts (not in this repository).
static class Program
{
    static void Main()
    {
        System.Console.WriteLine("Telnolia.AutoUpgrade.Core.Test started");
    }
}
