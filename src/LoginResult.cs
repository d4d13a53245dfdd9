/*
 * The backend's answer to a sign-in: on success the player's name and a one-time code for the
 * game, otherwise an error text for the page.
 */
namespace SelvaRa
{
    sealed class LoginResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public string Username { get; set; }
        public string Code { get; set; }
    }
}
