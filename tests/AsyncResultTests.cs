/*
 * Checks that AsyncResult runs its delegate off the calling thread, that EndInvoke returns its
 * result or rethrows its exception, and that the callback gets the same IAsyncResult together with
 * the caller's state.
 */
namespace WCFHelpers.Tests {
    using System;
    using System.Threading;
    using WCFHelpers.Service.Async;
    using Xunit;

    public class AsyncResultTests {
        [Fact]
        public void EndInvokeReturnsTheResultOfTheMethodRunInTheBackground() {
            // Different thread ids prove that the delegate ran on another thread; after EndInvoke
            // returns, the result reports that it is complete.
            int caller = Thread.CurrentThread.ManagedThreadId;
            var result = AsyncResult<int>.BeginAsync(() => Thread.CurrentThread.ManagedThreadId, null, null);
            Assert.NotEqual(caller, result.EndInvoke());
            Assert.True(result.IsCompleted);
            Assert.False(result.CompletedSynchronously);
        }

        [Fact]
        public void EndInvokeRethrowsTheExceptionOfTheMethod() {
            var result = AsyncResult<string>.BeginAsync(() => { throw new ArgumentException("bad id"); }, null, null);
            Assert.Equal("bad id", Assert.Throws<ArgumentException>(() => result.EndInvoke()).Message);
            var voidResult = AsyncResultVoid.BeginAsync(() => { throw new ArgumentException("bad void"); }, null, null);
            Assert.Equal("bad void", Assert.Throws<ArgumentException>(() => voidResult.EndInvoke()).Message);
        }

        [Fact]
        public void CallbackIsCalledWithTheResultAndItsState() {
            var state = new object();
            IAsyncResult called = null;
            var done = new ManualResetEvent(false);
            var result = AsyncResult<string>.BeginAsync(() => "done", r => { called = r; done.Set(); }, state);
            // The callback may run on a worker thread, so the event, with a 10 second limit, makes
            // the assertions wait for it instead of racing it.
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(10)));
            Assert.Same(result, called);
            Assert.Same(state, called.AsyncState);
            Assert.Equal("done", result.EndInvoke());
        }
    }
}
