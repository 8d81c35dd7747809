// Stand-in for the .NET Framework 4.8 offline installer, ndp48-x86-x64-allos-enu.exe: whatever its arguments,
// it writes to the registry what the real one leaves there.
using Microsoft.Win32;

static class Program
{
    static void Main()
    {
        using (RegistryKey full = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
        using (RegistryKey language = full.CreateSubKey("1033"))
        {
            foreach (RegistryKey key in new[] { full, language })
            {
                key.SetValue("Version", "4.8.04084");
                key.SetValue("Release", 528040);
            }
        }
    }
}
