namespace Shared.Client.Tokens
{
    public class ClaimsToken
    {
        public ClaimsToken(string token, ClaimsTokenInfo info)
        {
            Token = token;
            Info = info;
        }

        /// <summary>
        /// The raw JWT as received from the controller.
        /// </summary>
        public string Token { get; }

        public ClaimsTokenInfo Info { get; }
    }
}
