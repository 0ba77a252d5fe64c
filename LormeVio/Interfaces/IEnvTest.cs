/*
 * Contract for one environment check: Setup takes the app context and reports readiness,
 * DoTestAsync produces an EnvTestResult and accepts cancellation, and End closes the test.
 * BeforeTest is a callback type that receives the test.
 */
using System.Threading.Tasks;
using WELRAREX;
using WELRAREX.Interfaces;
using WELRAREX.Models;

namespace LormeVio.Interfaces
{
    public delegate void BeforeTest(IEnvTest test);

    public interface IEnvTest
    {
        bool Setup(IAppContext context);

        Task<EnvTestResult> DoTestAsync(System.Threading.CancellationToken ct);

        void End();
        string Name { get; set; }
        string DisplayName { get; set; }
        string Description { get; set; }
        int TimeoutMilli { get; set; } // ms
        EnvTestResult LastResult { get; set; }

        bool LastResultSuccess { get; }
        string LastResultMessage { get; }
        string LastResultRawData { get; }
    }
}
