namespace WELRAREX.Models
{
    /// <summary>
    /// Numeric codes match error codes sent back by the server.
    /// </summary>
    public enum ServerErrorCodes
    {
        noPassword = 1050
    }
}
