/*
 * Entry point that creates and runs the Mac game, logging any exception that escapes.
 */
using System;
using Tools;

namespace FPVMacside
{
    public static class Program
    {
        [MTAThread]
        static void Main()
        {
            try
            {
                // The using block disposes the game before the catch logs a failure.
                using (var game = new FPVMacsideGame())
                    game.Run();
            }
            catch (Exception ex)
            {
                Logger.UI.LogException(ex, ex);
            }
        }
    }
}
