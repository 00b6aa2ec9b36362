/*
 * Checks that a controller id with no listening worker is reported offline and refuses Shutdown
 * quickly.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace Nordetra.Kernel.Tests
{
    public class ProcessControllerClientTests
    {
        [Fact]
        public void IdThatNothingServesIsOfflineAtOnce() {
            ProcessControllerClient client = new ProcessControllerClient(Guid.NewGuid().ToString());
            Stopwatch watch = Stopwatch.StartNew();

            Assert.False(client.IsOnline());
            Assert.False(client.Shutdown());
            // With three attempts of up to 2 s per call, two calls that each waited out every
            // attempt would take 12 s.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        }
    }
}
