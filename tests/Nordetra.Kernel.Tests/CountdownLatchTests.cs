/*
 * Checks that a CountdownLatch's handle is set once Tick has been called as many times as its
 * count, that Reset arms it again, and that use after Dispose fails.
 */
using System;
using Nordetra.Kernel.Threading;
using Xunit;

namespace Nordetra.Kernel.Tests
{
    public class CountdownLatchTests
    {
        [Fact]
        public void SignalsAfterCountTicksAndAgainAfterReset() {
            using (CountdownLatch latch = new CountdownLatch(2)) {
                latch.Tick();
                Assert.False(latch.Handle.WaitOne(0));
                latch.Tick();
                Assert.True(latch.Handle.WaitOne(0));

                // Reset(1) clears the handle again, so one more Tick sets it.
                latch.Reset(1);
                Assert.False(latch.Handle.WaitOne(0));
                latch.Tick();
                Assert.True(latch.Handle.WaitOne(0));
            }
            // A count of zero is signaled from the start, with no Tick.
            using (CountdownLatch zero = new CountdownLatch(0)) {
                Assert.True(zero.Handle.WaitOne(0));
            }
        }

        [Fact]
        public void UseAfterDisposeThrows() {
            CountdownLatch latch = new CountdownLatch(1);
            latch.Dispose();
            // Tick, Handle and Reset each throw ObjectDisposedException once the latch is
            // disposed.
            Assert.Throws<ObjectDisposedException>(() => latch.Tick());
            Assert.Throws<ObjectDisposedException>(() => latch.Handle);
            Assert.Throws<ObjectDisposedException>(() => latch.Reset(1));
        }
    }
}
