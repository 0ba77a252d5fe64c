/*
 * Callback types for a test suite: one result per test, one when all tests complete, and one on
 * timeout.
 */
using System.Collections.Generic;
using WELRAREX;
using WELRAREX.Interfaces;

namespace LormeVio.Interfaces
{
    public delegate void TestResult(IEnvTest test, TestCompletedArgs e);

    public delegate void TestsCompleted(IList<IEnvTest> tests);

    public delegate void TestsTimeout();
}
