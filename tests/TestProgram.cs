using System;
using System.Reflection;

namespace Tests
{
    /// <summary>
    /// RenmeRen writes its logs beside the entry assembly, which a test domain lacks. Running this empty program in
    /// the test domain makes the test assembly its entry assembly, as a caller's program is.
    /// </summary>
    public static class TestProgram
    {
        public static void Main()
        {
        }

        public static void EnsureEntryAssembly()
        {
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(TestProgram).Assembly.Location);
        }
    }
}
