/*
 * Builds F# async workflows by hand as closure objects, where each closure either defers a step,
 * binds one async result into the next step, or runs a computation under a try-with handler. The
 * connectivity check starts at CheckConnectionWorkflowClosure. It defers an HTTP GET to the
 * configured app URL and binds the response to HandleConnectionResponseClosure. If anything in
 * that step throws, the exception goes to ServiceUpdater.WaitForInternet. A success status ends
 * the check; any other status prints a waiting message, sleeps ten seconds and then starts the
 * service's waitForInternet again. ServiceRunClosure and ClearLastUpdateClosure follow the same
 * pattern for startup and for removing the last update folder, and the remaining small wrappers
 * only forward curried calls.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using FileQuickie.CoreTypes;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace FileQuickie.Updater
{
    internal static partial class ServiceUpdater
    {
        internal sealed partial class AsyncTryWithClosure : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            /// <summary>
            /// Keeps the computation until the async machinery invokes this closure with an
            /// activation context.
            /// </summary>
            internal AsyncTryWithClosure(FSharpAsync<Unit> computation)
            {
                this.computation = computation;
            }
            /// <summary>
            /// Runs the computation with ExceptionHandler.Instance as the with-handler. An
            /// exception from the computation reaches that handler instead of going straight to
            /// ctxt's exception continuation.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) => AsyncPrimitives.TryWith(ctxt, this.computation, ExceptionHandler.Instance);
        }
        
        [Serializable]
        internal sealed class ServiceRunClosure : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Service instance passed on to StartupSequence each time Invoke builds the workflow.
            /// </summary>
            public Service.FileQuickieService FileService;

            /// <summary>
            /// Token handed to StartupSequence; this closure does not check it itself.
            /// </summary>
            public CancellationToken CancelToken;
            
            internal ServiceRunClosure(Service.FileQuickieService fileService, CancellationToken cancelToken)
            {
                this.FileService = fileService;
                this.CancelToken = cancelToken;
            }
            public override FSharpAsync<Unit> Invoke(Unit _) {
              // Delay defers calling StartupSequence until the async is started, so any exception
              // thrown while the sequence builds its first step is still inside the try-with added
              // on the next line.
              FSharpAsync<Unit> computation = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new ServiceUpdater.StartupSequence(this.FileService, CancelToken));
              // Wraps the deferred startup in AsyncTryWithClosure, so the workflow returned to the
              // caller is already guarded by ExceptionHandler.Instance.
              return AsyncPrimitives.MakeAsync<Unit>(new ServiceUpdater.AsyncTryWithClosure(computation));
            }
        }
        
        [Serializable]
        internal sealed class WaitForInternetClosure : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Service whose waitForInternet is called again after a failed status check.
            /// </summary>
            public Service.FileQuickieService @this;

            internal WaitForInternetClosure(Service.FileQuickieService @this)
            {
                this.@this = @this;
            }
            
            /// <summary>
            /// Each call asks the service for a fresh waitForInternet async rather than reusing an
            /// earlier one.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit _) => this.@this.waitForInternet();
        }
        
        [Serializable]
        internal sealed class AsyncBindClosure : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            /// <summary>
            /// First step; it must finish before binder runs.
            /// </summary>
            public FSharpAsync<Unit> computation;
            /// <summary>
            /// Continuation that receives the unit result of computation and supplies the next
            /// async.
            /// </summary>
            public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

            
            internal AsyncBindClosure(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }
            /// <summary>
            /// Chains computation and binder through the given activation context; cancellation and
            /// exceptions flow through the same context.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) => AsyncPrimitives.Bind(ctxt, this.computation, this.binder);
        }
        
        [Serializable]
        internal sealed class HandleConnectionResponseClosure : FSharpFunc<System.Net.Http.HttpResponseMessage, FSharpAsync<Unit>>
        {
            public Service.FileQuickieService @this;

            internal HandleConnectionResponseClosure(Service.FileQuickieService @this)
            {
                this.@this = @this;
            }

            public override FSharpAsync<Unit> Invoke(
              System.Net.Http.HttpResponseMessage response) {
              // Picks the message from the status code. For example, a 200 response prints
              // "Internet connection established." and a 503 prints the waiting message.
              PrintfFormat<Unit, TextWriter, Unit, Unit> format =
                !response.IsSuccessStatusCode ? new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Waiting for internet connection...") : new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Internet connection established.");
              PrintfModule.PrintFormatLineToTextWriter<Unit>(Console.Out, format);
              // A success status ends the workflow with Zero, so no further request is made on
              // this path.
              if (response.IsSuccessStatusCode)
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
              // 10000 milliseconds gives a ten second pause before the next attempt.
              FSharpAsync<Unit> computation = FSharpAsync.Sleep(10000);
            // After the pause, control returns to the service's waitForInternet, which builds a
            // new workflow instead of looping inside this closure.
            FSharpFunc<Unit, FSharpAsync<Unit>> binder = new ServiceUpdater.WaitForInternetClosure(this.@this);
            // Binds the sleep to the retry so the next attempt starts only after the ten seconds
            // have passed.
            return AsyncPrimitives.MakeAsync<Unit>(new ServiceUpdater.AsyncBindClosure(computation, binder));
          }
        }
        
        [Serializable]
        internal sealed class AsyncBindResponseClosure : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            /// <summary>
            /// Async that yields the HTTP response from the connectivity request.
            /// </summary>
            public FSharpAsync<System.Net.Http.HttpResponseMessage> computation;
            /// <summary>
            /// Receives that response; here it is HandleConnectionResponseClosure.
            /// </summary>
            public FSharpFunc<System.Net.Http.HttpResponseMessage, FSharpAsync<Unit>> binder;

            
            internal AsyncBindResponseClosure(FSharpAsync<System.Net.Http.HttpResponseMessage> computation, FSharpFunc<System.Net.Http.HttpResponseMessage, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }
            /// <summary>
            /// Same binding as AsyncBindClosure, except the first step yields an
            /// HttpResponseMessage instead of unit.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) => AsyncPrimitives.Bind(ctxt, this.computation, this.binder);
        }
        
        [Serializable]
        internal sealed class CheckConnectionClosure : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public Service.FileQuickieService @this;

            internal CheckConnectionClosure(Service.FileQuickieService @this)
            {
                this.@this = @this;
            }

            public override FSharpAsync<Unit> Invoke(Unit _) {
              // Creates an HttpClient and starts GetAsync only when this delayed body runs.
              // AwaitTask turns the task into an async, so a faulted request, such as one made
              // with no network, surfaces as an exception inside the surrounding try-with.
              FSharpAsync<System.Net.Http.HttpResponseMessage> computation1 = FSharpAsync.AwaitTask<System.Net.Http.HttpResponseMessage>(new System.Net.Http.HttpClient().GetAsync(FileQuickie.Config.appUrl()));
              // The response handler decides between finishing and waiting based on the status
              // code.
              FSharpFunc<System.Net.Http.HttpResponseMessage, FSharpAsync<Unit>> binder = new ServiceUpdater.HandleConnectionResponseClosure(this.@this);
              // Runs the request and feeds its response to the handler as one async.
              return AsyncPrimitives.MakeAsync<Unit>(new ServiceUpdater.AsyncBindResponseClosure(computation1, binder));
            }
        }
        
        [Serializable]
        internal sealed class WaitForInternetRetryClosure : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Service whose waitForInternet this closure calls.
            /// </summary>
            public Service.FileQuickieService @this;

            internal WaitForInternetRetryClosure(Service.FileQuickieService @this)
            {
                this.@this = @this;
            }

            /// <summary>
            /// Same behaviour as WaitForInternetClosure: each call returns a new waitForInternet
            /// async.
            /// </summary>
            public override FSharpAsync<Unit> Invoke(Unit _) => this.@this.waitForInternet();
        }
        
        [Serializable]
        internal sealed class AsyncBindUnitClosure : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            /// <summary>
            /// First unit-valued step of the chain.
            /// </summary>
            public FSharpAsync<Unit> computation;
            /// <summary>
            /// Next step, given the unit result of computation.
            /// </summary>
            public FSharpFunc<Unit, FSharpAsync<Unit>> binder;

            
            internal AsyncBindUnitClosure(FSharpAsync<Unit> computation, FSharpFunc<Unit, FSharpAsync<Unit>> binder)
            {
                this.computation = computation;
                this.binder = binder;
            }
            /// <summary>
            /// Binds computation to binder in the same way as AsyncBindClosure.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) => AsyncPrimitives.Bind(ctxt, this.computation, this.binder);
        }
        
        [Serializable]
        internal sealed class RetryOnExceptionClosure : FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>>
        {
            /// <summary>
            /// Service passed to ServiceUpdater.WaitForInternet together with the caught exception.
            /// </summary>
            public Service.FileQuickieService @this;

            internal RetryOnExceptionClosure(Service.FileQuickieService @this)
            {
                this.@this = @this;
            }

            /// <summary>
            /// Always returns Some, so every exception from the guarded check is handled by the
            /// async that WaitForInternet builds and is never rethrown here.
            /// </summary>
            public override FSharpOption<FSharpAsync<Unit>> Invoke(Exception exn) => FSharpOption<FSharpAsync<Unit>>.Some(ServiceUpdater.WaitForInternet(this.@this, exn));
        }
        
        [Serializable]
        internal sealed class TryWithRetryClosure : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            /// <summary>
            /// Service handed to each new RetryOnExceptionClosure.
            /// </summary>
            public Service.FileQuickieService @this;
            /// <summary>
            /// Deferred connectivity check that the handler guards.
            /// </summary>
            public FSharpAsync<Unit> computation;

            internal TryWithRetryClosure(Service.FileQuickieService @this, FSharpAsync<Unit> computation)
            {
                this.@this = @this;
                this.computation = computation;
            }


            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) {
              // Builds a new RetryOnExceptionClosure on every invocation and uses it as the
              // with-handler for the check.
              return AsyncPrimitives.TryWith(ctxt, this.computation, new ServiceUpdater.RetryOnExceptionClosure(this.@this));
            }
        }
        
        [Serializable]
        internal sealed class CheckConnectionWorkflowClosure : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public Service.FileQuickieService @this;

            internal CheckConnectionWorkflowClosure(Service.FileQuickieService @this)
            {
                this.@this = @this;
            }

            public override FSharpAsync<Unit> Invoke(Unit _) {
              // Deferring CheckConnectionClosure keeps the HttpClient creation and the GetAsync
              // call inside the try-with, so even exceptions thrown synchronously there are
              // caught.
              FSharpAsync<Unit> computation = ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<Unit>(new ServiceUpdater.CheckConnectionClosure(this.@this));
              // Pairs the deferred check with the retry handler to form the complete connectivity
              // workflow.
              return AsyncPrimitives.MakeAsync<Unit>(new ServiceUpdater.TryWithRetryClosure(this.@this, computation));
            }
        }
        
        [Serializable]
        internal sealed class IntActionWrapper : FSharpFunc<int, Unit>
        {
            /// <summary>
            /// Curried function that receives the final int argument.
            /// </summary>
            public FSharpFunc<int, Unit> Inner;
            
            internal IntActionWrapper(FSharpFunc<int, Unit> inner)
            {
                this.Inner = inner;
            }
            /// <summary>
            /// Forwards the argument unchanged and returns Inner's result.
            /// </summary>
            public override Unit Invoke(int arg) => this.Inner.Invoke(arg);
        }
        
        [Serializable]
        internal sealed class BoolIntActionWrapper : FSharpFunc<bool, FSharpFunc<int, Unit>>
        {
            /// <summary>
            /// Two-argument curried function whose bool argument comes first.
            /// </summary>
            public FSharpFunc<bool, FSharpFunc<int, Unit>> Inner;
            
            internal BoolIntActionWrapper(FSharpFunc<bool, FSharpFunc<int, Unit>> inner)
            {
                this.Inner = inner;
            }
            /// <summary>
            /// Applies the bool argument, then wraps the resulting function so the int call also
            /// goes through a wrapper.
            /// </summary>
            public override FSharpFunc<int, Unit> Invoke(bool arg) => new ServiceUpdater.IntActionWrapper(this.Inner.Invoke(arg));
        }
        
        [Serializable]
        internal sealed class StringBoolIntWrapper : FSharpFunc<string, FSharpFunc<bool, FSharpFunc<int, Unit>>>
        {
            /// <summary>
            /// Three-argument curried function, taking string, bool and int in that order.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<bool, FSharpFunc<int, Unit>>> Inner;
            
            internal StringBoolIntWrapper(FSharpFunc<string, FSharpFunc<bool, FSharpFunc<int, Unit>>> inner)
            {
                this.Inner = inner;
            }
            /// <summary>
            /// Peels off one argument per call. For example, Invoke("a") followed by .Invoke(true)
            /// and .Invoke(3) ends up calling Inner("a")(true)(3).
            /// </summary>
            public override FSharpFunc<bool, FSharpFunc<int, Unit>> Invoke(string arg) => new ServiceUpdater.BoolIntActionWrapper(this.Inner.Invoke(arg));
        }
        
        [Serializable]
        internal sealed class StringToStringWrapper : FSharpFunc<string, string>
        {
            /// <summary>
            /// One-argument string function being forwarded.
            /// </summary>
            public FSharpFunc<string, string> Inner;
            
            internal StringToStringWrapper(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }
            /// <summary>
            /// Passes the string straight to Inner and returns its result.
            /// </summary>
            public override string Invoke(string arg) => this.Inner.Invoke(arg);
        }
        
        [Serializable]
        internal sealed class StringCurriedWrapper : FSharpFunc<string, FSharpFunc<string, string>>
        {
            /// <summary>
            /// Two-argument curried string function.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal StringCurriedWrapper(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                this.Inner = inner;
            }
            /// <summary>
            /// Applies the first string, then wraps the result so the second string is forwarded
            /// through StringToStringWrapper.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string arg) => new ServiceUpdater.StringToStringWrapper(this.Inner.Invoke(arg));
        }
        
        [Serializable]
        internal sealed class StringFuncWrapper : FSharpFunc<string, string>
        {
            /// <summary>
            /// String function being forwarded.
            /// </summary>
            public FSharpFunc<string, string> Inner;

            internal StringFuncWrapper(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }
            /// <summary>
            /// Returns Inner's result for the same argument.
            /// </summary>
            public override string Invoke(string arg) => this.Inner.Invoke(arg);
        }
        
        [Serializable]
        internal sealed class StringCurriedPairWrapper : FSharpFunc<string, FSharpFunc<string, string>>
        {
            /// <summary>
            /// Two-argument curried string function.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal StringCurriedPairWrapper(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                this.Inner = inner;
            }
            /// <summary>
            /// Same shape as StringCurriedWrapper, but the inner result is wrapped in
            /// StringFuncWrapper.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string arg) => new ServiceUpdater.StringFuncWrapper(this.Inner.Invoke(arg));
        }
        
        [Serializable]
        internal sealed class IdentifierCharPredicate : FSharpFunc<char, bool>
        {
            /// <summary>
            /// The predicate holds no state, so one shared instance serves every caller.
            /// </summary>
            internal static readonly ServiceUpdater.IdentifierCharPredicate Instance = new ServiceUpdater.IdentifierCharPredicate();

            internal IdentifierCharPredicate()
            {
            }
            /// <summary>
            /// Accepts any letter or digit as defined by char.IsLetterOrDigit, plus the dot. For
            /// example, every character of "1.2.3" passes, while "1-2" fails at the hyphen.
            /// </summary>
            public override bool Invoke(char c) => char.IsLetterOrDigit(c) || c == '.';
        }

        
        [Serializable]
        internal sealed class DottedNameCharPredicate : FSharpFunc<char, bool>
        {
            /// <summary>
            /// Stateless, so a single shared instance is enough.
            /// </summary>
            internal static readonly ServiceUpdater.DottedNameCharPredicate Instance = new ServiceUpdater.DottedNameCharPredicate();

            internal DottedNameCharPredicate()
            {
            }
            /// <summary>
            /// Applies the same test as IdentifierCharPredicate: a letter, a digit or a dot.
            /// </summary>
            public override bool Invoke(char c) => char.IsLetterOrDigit(c) || c == '.';
        }
        
        [Serializable]
        internal sealed class ClearLastUpdateClosure : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Store whose Set is a curried function taking a key and then a value.
            /// </summary>
            public StringStorage storage;
            /// <summary>
            /// Folder removed, together with everything under it, when the closure runs.
            /// </summary>
            public string lastUpdatePath;
            
            internal ClearLastUpdateClosure(StringStorage storage, string lastUpdatePath)
            {
                this.storage = storage;
                this.lastUpdatePath = lastUpdatePath;
            }
            public override FSharpAsync<Unit> Invoke(Unit _) {
              // Prints a console notice before anything is removed.
              PrintfFormat<Unit, TextWriter, Unit, Unit, Unit> format = new PrintfFormat<Unit, TextWriter, Unit, Unit, Unit>("Deleting last update");
              PrintfModule.PrintFormatLineToTextWriter<Unit>(Console.Out, format);
              // The true argument makes the delete recursive. If it throws, the storage update
              // below is skipped and the stored path stays as it was.
              Directory.Delete(this.lastUpdatePath, true);
              // InvokeFast applies both curried arguments to Set in one call, blanking the
              // LastUpdatePath key once the folder is gone.
              FSharpFunc<string, string>.InvokeFast<Unit>(this.storage.Set, "LastUpdatePath", "");
              // Zero ends this step with a unit result.
              return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }
        
        [Serializable]
        internal sealed class ExceptionHandlerClosure : FSharpFunc<Exception, FSharpOption<FSharpAsync<Unit>>>
        {
            /// <summary>
            /// The handler is stateless, so all uses share this one instance.
            /// </summary>
            internal static readonly ServiceUpdater.ExceptionHandlerClosure Instance = new ServiceUpdater.ExceptionHandlerClosure();

            internal ExceptionHandlerClosure()
            {
            }
            /// <summary>
            /// Always returns Some, so every exception is turned into the async from
            /// ReportDeleteError instead of being rethrown.
            /// </summary>
            public override FSharpOption<FSharpAsync<Unit>> Invoke(Exception exn) => FSharpOption<FSharpAsync<Unit>>.Some(ServiceUpdater.ReportDeleteError(exn));
        }
        
        [Serializable]
        internal sealed class TryWithDefaultClosure : FSharpFunc<AsyncActivation<Unit>, AsyncReturn>
        {
            /// <summary>
            /// Computation guarded by ExceptionHandlerClosure.
            /// </summary>
            public FSharpAsync<Unit> computation;
            
            internal TryWithDefaultClosure(FSharpAsync<Unit> computation)
            {
                this.computation = computation;
            }
            /// <summary>
            /// Runs computation so that any exception it raises is reported through
            /// ReportDeleteError instead of escaping to the caller.
            /// </summary>
            public override AsyncReturn Invoke(AsyncActivation<Unit> ctxt) => AsyncPrimitives.TryWith(ctxt, this.computation, ExceptionHandlerClosure.Instance);
        }
        
        [Serializable]
        internal sealed partial class ExitAfterScriptContinuation : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            /// <summary>
            /// Service instance held by this continuation.
            /// </summary>
            public Service.FileQuickieService @this;
        }
    }
}
