using System;
using System.Threading.Tasks;

namespace NorvaLor.Services
{
    /// <summary>
    /// The menu's hooks into sign-in. The services set them when they are on; while a hook is
    /// null the menu shows its fixed words and nothing holds play.
    /// </summary>
    public static class AccountGate
    {
        /// <summary>True while play must wait for a sign-in (RIDE is refused).</summary>
        public static Func<bool> Holds;
        public static Func<bool> SignedIn;
        /// <summary>The words on the Discord entry and on the Unity entry.</summary>
        public static Func<string> Word;
        public static Func<string> UnityWord;
        public static Func<Task> SignIn;
        public static Func<Task> SignInUnity;
        public static Action SignOut;
    }
}
