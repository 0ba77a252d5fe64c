/*
 * Carries a single Cancel flag that a handler can set to true.
 */
using WELRAREX.Models;

namespace LormeVio.Interfaces
{
    public class TestCompletedArgs
    {
        public bool Cancel { get; set; }
    }

    
}
