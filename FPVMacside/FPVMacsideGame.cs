/*
 * Runs the game on a Mac platform, calling the platform's Do step before each base update and
 * initializing bitmap fonts from its working directory once base content has loaded.
 */
using Composition;
using Composition.Text;
using FPVMacsideCore;
using Microsoft.Xna.Framework;
using Tools;
using UISync;

namespace FPVMacside
{
    public class FPVMacsideGame : SyncGame
    {
        public MacPlatform Platform => (MacPlatform)PlatformTools;

        public FPVMacsideGame() : base(new MacPlatform()) { }

        protected override void Update(GameTime gameTime)
        {
            Platform.Do();
            base.Update(gameTime);
        }

        protected override void LoadContent()
        {
            base.LoadContent();
            BitmapFontLibrary.Init(PlatformTools.WorkingDirectory);
        }
    }
}
