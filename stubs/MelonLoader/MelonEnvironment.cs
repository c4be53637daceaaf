// Stand-in for MelonLoader's folder locations, not the real loader: UserData lives under the
// current directory, which the host treats as the game folder.
using System.IO;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory
        {
            get
            {
                string path = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
