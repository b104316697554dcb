using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cam.Downgrade.Ui
{
    public static class CamApis
    {
        /// <summary>The message the panel shows for a reason the service gave.</summary>
        public static string Say(string reason)
        {
            switch (reason)
            {
                case "signin": return "Your session has ended. Please sign in again.";
                case "offline": return "Can't reach RenlaVio. Check your connection and try again.";
                case "expired": return "The sign-in code expired. Please sign in again.";
                case "cancelled": return "Sign-in was cancelled.";
                case "credits": return "You don't have enough credits for this export.";
                case "setup": return "Your account is still being set up. Try again in a minute.";
                case "ticket": return "This file has no licence ticket. Export it again from the newer Revit.";
                case "changed": return "This file was changed after it was exported, so it can't be built.";
                case "error": return "Something went wrong on our side. Please try again.";
                default: return "Something went wrong" + (string.IsNullOrEmpty(reason) ? "." : " (" + reason + ").") + " Please try again.";
            }
        }

        // Letters and digits that can't be mistaken for one another.
        private const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>A fresh sign-in code of 8 characters, such as "K7QW3MZP".</summary>
        public static string NewCode()
        {
            var bytes = new byte[8];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var sb = new StringBuilder();
            // 256 is a multiple of the 32 characters, so each is equally likely.
            foreach (var b in bytes) sb.Append(CodeChars[b % CodeChars.Length]);
            return sb.ToString();
        }

        /// <summary>The SHA-256 of a file's bytes, as lower-case hex.</summary>
        public static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                var sb = new StringBuilder();
                foreach (var b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
