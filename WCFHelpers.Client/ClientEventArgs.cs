namespace WCFHelpers.Client {
    using System;

    /// <summary>
    /// The outcome of an asynchronous call: its result, or the exception that it ended with.
    /// </summary>
    public class ClientEventArgs : EventArgs {
        private readonly object result;

        public ClientEventArgs(object result, Exception exception) {
            this.result = result;
            Exception = exception;
        }

        public Exception Exception { get; private set; }

        public T GetResult<T>() {
            return (T)result;
        }
    }
}
