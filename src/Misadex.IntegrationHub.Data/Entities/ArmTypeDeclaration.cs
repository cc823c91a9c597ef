using System.Text.RegularExpressions;

namespace Misadex.IntegrationHub.Data.Entities
{
    /// <summary>
    /// What an arm type declares about itself through <c>[ArmType]</c>.
    /// </summary>
    public class ArmTypeDeclaration
    {
        /// <summary>
        /// Lower-case letters and digits, separated by single '.' or '-'.
        /// </summary>
        private static readonly Regex keyPattern = new Regex(@"^[a-z0-9]+([.-][a-z0-9]+)*\z");

        public string Key { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string Author { get; set; } = string.Empty;

        /// <summary>
        /// Whether the key may name the folder the arm type's packages are stored in: lower-case letters and digits,
        /// separated by single '.' or '-', and at most 64 characters.
        /// </summary>
        public static bool IsValidKey(string? key)
            => key != null && key.Length <= 64 && keyPattern.IsMatch(key);
    }
}
