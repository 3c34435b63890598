namespace WCFHelpers.Service.Async {
    using System;
    using System.Threading;

    public delegate T Method<T>();
    public delegate void VoidMethod();

    /// <summary>
    /// Asynchronous result for a method that does not return a result.
    /// </summary>
    public class AsyncResultVoid : IAsyncResult {
        private enum States {
            Pending = 0,
            CompletedSynchronously = 1,
            CompletedAsynchronously = 2
        }

        public static AsyncResultVoid BeginAsync(VoidMethod method, AsyncCallback asyncCallback, Object state) {
            var args = new object[]{
                 method
                , new AsyncResultVoid(asyncCallback, state)
            };

            ThreadPool.QueueUserWorkItem(
                new WaitCallback(fireMethod)
                , args
            );

            return args[1] as AsyncResultVoid;
        }

        /// <summary>
        /// The method to be called in the background by the asynchronous queue.
        /// </summary>
        /// <param name="arg">An Object[] with the method to be fired by the asynchronous queue and the asynchronous result to be updated when the process finishes.</param>
        private static void fireMethod(Object arg) {
            object[] args = arg as object[];
            VoidMethod method = args[0] as VoidMethod;
            AsyncResultVoid asyncResult = args[1] as AsyncResultVoid;

            try {
                method();
                asyncResult.SetAsCompleted(null, false);
            } catch (Exception exception) {
                asyncResult.SetAsCompleted(exception, false);
            }
        }

        // Fields set at construction which never change while
        // operation is pending
        private readonly AsyncCallback m_AsyncCallback;
        private readonly Object m_AsyncState;

        // Field that may or may not get set depending on usage
        private ManualResetEvent m_AsyncWaitHandle;

        // Fields set when operation completes
        private Exception m_exception;
        private States m_CompletedState = States.Pending;

        public AsyncResultVoid(AsyncCallback asyncCallback, Object state) {
            m_AsyncCallback = asyncCallback;
            m_AsyncState = state;
        }

        public void SetAsCompleted(Exception exception, bool completedSynchronously) {// Passing null for exception means no error occurred.
            // This is the common case

            // Save the asynchronous operation's exception
            m_exception = exception;

            // Mark the operation as completed
            States prevState = m_CompletedState;
            m_CompletedState = completedSynchronously ? States.CompletedSynchronously : States.CompletedAsynchronously;

            if (prevState != States.Pending)
                throw new InvalidOperationException("You can set a result only once");

            // If the event exists, set it
            if (m_AsyncWaitHandle != null)
                m_AsyncWaitHandle.Set();

            // If a callback method was set, call it
            if (m_AsyncCallback != null)
                m_AsyncCallback(this);
        }

        public void EndInvoke() {
            // This method assumes that only 1 thread calls EndInvoke
            if (!IsCompleted) {
                // If the operation Isn't done, wait for it
                AsyncWaitHandle.WaitOne();
            }
            if (m_AsyncWaitHandle != null) {
                m_AsyncWaitHandle.Close();
                m_AsyncWaitHandle = null;  // Allow early GC
            }

            // Operation is done: if an exception occured, throw it
            if (m_exception != null)
                throw m_exception;
        }


        #region Implementation of IAsyncResult
        // Asynchronous state
        public Object AsyncState { get { return m_AsyncState; } }

        public Boolean CompletedSynchronously {
            get {
                return m_CompletedState == States.CompletedSynchronously;
            }
        }

        public WaitHandle AsyncWaitHandle {
            get {
                if (m_AsyncWaitHandle == null) {
                    Boolean done = IsCompleted;

                    ManualResetEvent mre = new ManualResetEvent(done);
                    if (Interlocked.CompareExchange(ref m_AsyncWaitHandle, mre, null) != null) {
                        // Another thread created this object's event; dispose
                        // the event we just created
                        mre.Close();
                    } else {
                        if (!done && IsCompleted) {
                            // If the operation wasn't done when we created
                            // the event but now it is done, set the event
                            m_AsyncWaitHandle.Set();
                        }
                    }
                }

                return m_AsyncWaitHandle;
            }
        }

        public bool IsCompleted {
            get {
                return m_CompletedState != States.Pending;
            }
        }
        #endregion
    }

    /// <summary>
    /// Asynchronous result for a method that returns a result.
    /// </summary>
    public class AsyncResult<TResult> : AsyncResultVoid {
        private TResult m_result = default(TResult);

        public AsyncResult(AsyncCallback asyncCallback, Object state) : base(asyncCallback, state) { }

        public static AsyncResult<TResult> BeginAsync(Method<TResult> method, AsyncCallback asyncCallback, Object state) {
            var args = new object[]{
                 method
                , new AsyncResult<TResult>(asyncCallback, state)
            };

            ThreadPool.QueueUserWorkItem(
                new WaitCallback(AsyncResult<TResult>.fireMethod)
                , args
            );

            return args[1] as AsyncResult<TResult>;
        }

        /// <summary>
        /// The method to be called in the background by the asynchronous queue.
        /// </summary>
        /// <param name="arg">An Object[] with the method to be fired by the asynchronous queue and the asynchronous result to be updated when the process finishes.</param>
        private static void fireMethod(Object arg) {
            object[] args = arg as object[];
            Method<TResult> method = args[0] as Method<TResult>;
            AsyncResult<TResult> asyncResult = args[1] as AsyncResult<TResult>;

            try {
                asyncResult.SetAsCompleted(method(), false);
            } catch (Exception exception) {
                asyncResult.SetAsCompleted(exception, false);
            }
        }

        private void SetAsCompleted(TResult result, Boolean completedSynchronously) {
            // Save the asynchronous operation's result
            m_result = result;

            // Tell our base class that we have completed
            base.SetAsCompleted(null, completedSynchronously);
        }

        public new TResult EndInvoke() {
            base.EndInvoke();
            return m_result;
        }
    }
}
