/*
 * Reports whether a login succeeded, along with a free-text details string.
 */
namespace LormeVio.Models
{
    public class LoginResult
    {
        public bool Success { get; set; }
        public string Details { get; set; }
    }
}
