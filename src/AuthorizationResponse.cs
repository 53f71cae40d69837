namespace VallaVik
{
    /// <summary>
    /// Outcome of the sign-in callback: the token JSON, or an error with the server's error code.
    /// </summary>
    public class AuthorizationResponse
    {
        public string TokensJson { get; set; }
        public string Error { get; set; }
        public string ServerError { get; set; }
    }
}
