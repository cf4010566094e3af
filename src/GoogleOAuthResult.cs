/*
 * Carries one sign-in outcome: success flag, email, name, identity token or error text.
 */
namespace DordaNo
{
    public class GoogleOAuthResult
    {
        public bool Success { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string IdToken { get; set; }
        public string Error { get; set; }
    }
}
