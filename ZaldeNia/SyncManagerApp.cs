/*
 * Sync manager whose per-file retry base delay is 25 seconds.
 */
using DotNetUtils;
using WELRAREX;

namespace ZaldeNia
{
    public class SyncManagerApp : SyncManagerBase
    {

        public override int FileRetryBaseDelaySeconds { get; protected set; } = 25;
    }
}
