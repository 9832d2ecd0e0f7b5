/*
 * Supplies the small pieces the service updater composes: a JSON decode that throws on failure,
 * error handlers that log or print an exception and then yield a completed unit async, and a
 * wait-and-retry step for lost connectivity. The update schedule runs through UpdateTimerStarter.
 * It stores a new hourly auto-reset timer in a shared ref cell, routes the timer's Elapsed event
 * through AddElapsedHandler, RemoveElapsedHandler and ElapsedHandlerFactory into an observable,
 * and subscribes CheckUpdateOnElapsed to it. The other classes are stateless constant or no-op
 * callbacks, async plumbing that boxes results to object, a wrapper that forwards notifications
 * into a mailbox, and wrappers that apply curried string functions one argument at a time.
 */
using System;
using System.IO;
using System.Timers;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Control;
using Thoth.Json.Net;
using FileQuickie;
using FileQuickie.CoreTypes;
using FileQuickie.Dependencies;
using Shared;
using Service;

namespace FileQuickie.Updater
{
    internal static partial class ServiceUpdater
    {
        /// <summary>
        /// Builds an automatic Thoth decoder for T with the extra coders from Config.extra, then
        /// parses args as JSON. On success the decoded value is returned. On any decode error an
        /// exception with the text "Error" is thrown, so callers never receive a failed result.
        /// </summary>
        internal static T DecodeOrFail<T>(string args, string msg)
        {
            // An F# None option is represented as null, so the decoder generator uses its default
            // case strategy.
            FSharpOption<CaseStrategy> caseStrategy = null;
            FSharpOption<ExtraCoders> extra = FSharpOption<ExtraCoders>.Some(Config.extra);
            FSharpResult<T, string> result = Decode.fromString<T>(Decode.Auto.generateDecoder<T>(caseStrategy, extra), args);
            if (result.IsOk)
            {
                return result.ResultValue;
            }
            // PrintFormatToStringThenFail always throws, so this return never yields a value. Its
            // generic type only lets the expression stand as a T.
            return PrintfModule.PrintFormatToStringThenFail<T, T>(new PrintfFormat<T, Unit, string, T>("Error"));
        }

        /// <summary>
        /// Records the exception's message and stack trace through CoreState.logEvent, prints a
        /// one-line note with the message to standard output, and returns an async that completes
        /// at once with unit.
        /// </summary>
        internal static FSharpAsync<Unit> ReportFuncError(Exception e)
        {
            CoreState.logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            var format = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit>("Error returning func %s");
            PrintfModule.PrintFormatLineToTextWriter(Console.Out, format).Invoke(e.Message);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }

        /// <summary>
        /// Logs the same way as ReportFuncError, but the console output carries both the message
        /// and the stack trace.
        /// </summary>
        internal static FSharpAsync<Unit> ReportErrorWithMessage(Exception e)
        {
            CoreState.logEvent.Invoke(EventType.NewError(e.Message, e.StackTrace));
            var format = new PrintfFormat<FSharpFunc<string, FSharpFunc<string, Unit>>, TextWriter, Unit, Unit>("Error: %s\n%s");
            FSharpFunc<string, FSharpFunc<string, Unit>> print = PrintfModule.PrintFormatLineToTextWriter(Console.Out, format);
            // The format is curried, so the arguments are applied one at a time. The message fills
            // the first %s and the stack trace the second, and the embedded newline puts them on
            // separate lines.
            print.Invoke(e.Message).Invoke(e.StackTrace);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }

        /// <summary>
        /// Prints a waiting note, then returns an async that sleeps before handing control to a
        /// WaitForInternetRetryClosure built around service. The sleep and the retry happen only
        /// when the returned async is started.
        /// </summary>
        internal static FSharpAsync<Unit> WaitForInternet(FileQuickieService service, Exception exception)
        {
            var format = new PrintfFormat<Unit, TextWriter, Unit, Unit>("Waiting for internet connection...");
            // A format with no placeholders prints as soon as it is applied, so the note appears
            // when WaitForInternet is called, not when its async runs.
            PrintfModule.PrintFormatLineToTextWriter(Console.Out, format);
            // Async.Sleep takes milliseconds, so 10000 gives a ten-second pause, and it waits
            // without blocking a thread.
            FSharpAsync<Unit> sleep = FSharpAsync.Sleep(10000);
            FSharpFunc<Unit, FSharpAsync<Unit>> retry = new WaitForInternetRetryClosure(service);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(sleep, retry);
        }

        /// <summary>
        /// Unlike ReportFuncError, this does not call CoreState.logEvent. It prints the whole
        /// exception with %A structured formatting and yields a completed unit async.
        /// </summary>
        internal static FSharpAsync<Unit> ReportDeleteError(Exception e)
        {
            var format = new PrintfFormat<FSharpFunc<Exception, Unit>, TextWriter, Unit, Unit>("Error deleting last update: %A");
            PrintfModule.PrintFormatLineToTextWriter(Console.Out, format).Invoke(e);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }

        /// <summary>
        /// Prints only the exception message, with no logging and no stack trace, then yields a
        /// completed unit async.
        /// </summary>
        internal static FSharpAsync<Unit> ReportError(Exception e)
        {
            var format = new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit>("Error: %s");
            PrintfModule.PrintFormatLineToTextWriter(Console.Out, format).Invoke(e.Message);
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
        }

        /// <summary>
        /// Async continuation that completes the given activation successfully with a stored,
        /// already boxed value. It is the final step that ObjectBinder produces.
        /// </summary>
        internal sealed class BoxedValueReturn : FSharpFunc<AsyncActivation<object>, AsyncReturn>
        {
            public object value;

            internal BoxedValueReturn(object value)
            {
                this.value = value;
            }

            public override AsyncReturn Invoke(AsyncActivation<object> ctxt)
            {
                return AsyncActivation<object>.Success(ctxt, value);
            }
        }

        /// <summary>
        /// Binder that turns a T result into an async of object by wrapping it in a
        /// BoxedValueReturn. It holds no state, so one shared instance per T is enough.
        /// </summary>
        internal sealed class ObjectBinder<T> : FSharpFunc<T, FSharpAsync<object>>
        {
            internal static readonly ObjectBinder<T> Instance = new ObjectBinder<T>();

            internal ObjectBinder()
            {
            }

            public override FSharpAsync<object> Invoke(T res)
            {
                // Passing res where object is expected boxes value types; for example, an int 5
                // becomes a boxed object that completes the async.
                return AsyncPrimitives.MakeAsync<object>(new BoxedValueReturn(res));
            }
        }

        /// <summary>
        /// Continuation that, when run with an activation, starts Source and passes its result to
        /// binder. The async returned by binder then completes that same activation.
        /// </summary>
        internal sealed class BindContinuation<T> : FSharpFunc<AsyncActivation<object>, AsyncReturn>
        {
            public FSharpAsync<T> Source;
            public FSharpFunc<T, FSharpAsync<object>> binder;

            internal BindContinuation(FSharpAsync<T> source, FSharpFunc<T, FSharpAsync<object>> binder)
            {
                this.Source = source;
                this.binder = binder;
            }

            public override AsyncReturn Invoke(AsyncActivation<object> ctxt)
            {
                return AsyncPrimitives.Bind<object, T>(ctxt, Source, binder);
            }
        }

        /// <summary>
        /// Converts an Async&lt;T&gt; into an Async&lt;object&gt; lazily. Each Invoke builds a new
        /// async that runs Source and then boxes its result through ObjectBinder, so Source is not
        /// started until that built async runs.
        /// </summary>
        internal sealed class DelayedAsync<T> : FSharpFunc<Unit, FSharpAsync<object>>
        {
            public FSharpAsync<T> Source;

            internal DelayedAsync(FSharpAsync<T> source)
            {
                this.Source = source;
            }

            public override FSharpAsync<object> Invoke(Unit _)
            {
                FSharpFunc<T, FSharpAsync<object>> binder = ObjectBinder<T>.Instance;
                return AsyncPrimitives.MakeAsync<object>(new BindContinuation<T>(Source, binder));
            }
        }

        /// <summary>
        /// Subscribing half of the timer event wiring: it attaches a delegate to the captured
        /// timer's Elapsed event. RemoveElapsedHandler on the same timer undoes it.
        /// </summary>
        internal sealed class AddElapsedHandler : FSharpFunc<ElapsedEventHandler, Unit>
        {
            public Timer eventTarget;

            internal AddElapsedHandler(Timer eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(ElapsedEventHandler eventDelegate)
            {
                eventTarget.Elapsed += eventDelegate;
                // F# unit is represented as null in C#, so every unit-returning Invoke here ends
                // with return null.
                return null;
            }
        }

        /// <summary>
        /// Unsubscribing half: it detaches the delegate from the captured timer. It only has an
        /// effect when given the same delegate instance that was added.
        /// </summary>
        internal sealed class RemoveElapsedHandler : FSharpFunc<ElapsedEventHandler, Unit>
        {
            public Timer eventTarget;

            internal RemoveElapsedHandler(Timer eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(ElapsedEventHandler eventDelegate)
            {
                eventTarget.Elapsed -= eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Bridges the .NET two-argument delegate signature to a curried F# callback. Invoke
        /// applies both sender and args to callback in one InvokeFast call.
        /// </summary>
        internal sealed class ElapsedHandlerAdapter
        {
            public FSharpFunc<object, FSharpFunc<ElapsedEventArgs, Unit>> callback;

            public ElapsedHandlerAdapter(FSharpFunc<object, FSharpFunc<ElapsedEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, ElapsedEventArgs args)
            {
                FSharpFunc<object, ElapsedEventArgs>.InvokeFast<Unit>(callback, sender, args);
            }
        }

        /// <summary>
        /// Delegate factory needed by CreateEvent. It turns a curried F# callback into an
        /// ElapsedEventHandler by binding a fresh adapter's Invoke method.
        /// </summary>
        internal sealed class ElapsedHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<ElapsedEventArgs, Unit>>, ElapsedEventHandler>
        {
            internal static readonly ElapsedHandlerFactory Instance = new ElapsedHandlerFactory();

            internal ElapsedHandlerFactory()
            {
            }

            public override ElapsedEventHandler Invoke(FSharpFunc<object, FSharpFunc<ElapsedEventArgs, Unit>> callback)
            {
                return new ElapsedEventHandler(new ElapsedHandlerAdapter(callback).Invoke);
            }
        }

        /// <summary>
        /// Subscriber run on each timer tick. It ignores the event args, and every tick calls
        /// checkForUpdate with the captured storage.
        /// </summary>
        internal sealed class CheckUpdateOnElapsed : FSharpFunc<ElapsedEventArgs, Unit>
        {
            public FileQuickieService Service;
            public StringStorage storage;

            internal CheckUpdateOnElapsed(FileQuickieService service, StringStorage storage)
            {
                this.Service = service;
                this.storage = storage;
            }

            public override Unit Invoke(ElapsedEventArgs args)
            {
                Service.checkForUpdate(storage);
                return null;
            }
        }

        /// <summary>
        /// Holds what the update schedule needs. The timer is kept in a ref cell so that the Timer
        /// created in Invoke is visible to anyone sharing that cell.
        /// </summary>
        internal sealed class UpdateTimerStarter
        {
            public FileQuickieService Service;
            public StringStorage storage;
            public FSharpRef<Timer> timer;

            public UpdateTimerStarter(FileQuickieService service, StringStorage storage, FSharpRef<Timer> timer)
            {
                this.Service = service;
                this.storage = storage;
                this.timer = timer;
            }

            /// <summary>
            /// Attaches the handler before setting Enabled, so the first tick already has a
            /// subscriber, then blocks the calling thread before running an explicit check.
            /// Example: enabling at t=0 gives a check at about t=30 s and timer checks at 1 h, 2 h
            /// and so on, because ticks count from enabling rather than from the first check.
            /// </summary>
            internal void Invoke()
            {
                timer.contents = new Timer();
                // Timer intervals are in milliseconds, so 3600000 is one hour. AutoReset keeps the
                // timer firing every hour instead of only once.
                timer.contents.Interval = 3600000;
                timer.contents.AutoReset = true;
                Timer target = timer.contents;
                // CreateEvent builds an observable event from the add, remove and delegate-factory
                // functions, so subscribing through it performs a += on target.Elapsed.
                IObservable<ElapsedEventArgs> elapsed = RuntimeHelpers.CreateEvent<ElapsedEventHandler, ElapsedEventArgs>(
                    new AddElapsedHandler(target),
                    new RemoveElapsedHandler(target),
                    ElapsedHandlerFactory.Instance);
                CommonExtensions.AddToObservable<ElapsedEventArgs>(elapsed, new CheckUpdateOnElapsed(Service, storage));
                timer.contents.Enabled = true;
                // Thread.Sleep blocks the current thread for the full 30 seconds, unlike the
                // Async.Sleep used in WaitForInternet.
                System.Threading.Thread.Sleep(30000);
                Service.checkForUpdate(storage);
            }
        }

        /// <summary>
        /// Returns Environment.MachineName passed through a plain %s format, which yields the same
        /// text; for example, "BUILD01" stays "BUILD01". The name is read on each call, not cached.
        /// </summary>
        internal sealed class MachineNameProvider : FSharpFunc<Unit, string>
        {
            internal static readonly MachineNameProvider Instance = new MachineNameProvider();

            internal MachineNameProvider()
            {
            }

            public override string Invoke(Unit _)
            {
                var format = new PrintfFormat<FSharpFunc<string, string>, Unit, string, string>("%s");
                return ExtraTopLevelOperators.PrintFormatToString(format).Invoke(Environment.MachineName);
            }
        }

        /// <summary>
        /// Stateless callback with one shared Instance, for places that need a function of this
        /// shape but no effect. The string it receives is discarded.
        /// </summary>
        internal sealed class IgnoreString : FSharpFunc<string, Unit>
        {
            internal static readonly IgnoreString Instance = new IgnoreString();

            internal IgnoreString()
            {
            }

            public override Unit Invoke(string value)
            {
                return null;
            }
        }

        /// <summary>
        /// Always returns the empty string.
        /// </summary>
        internal sealed class EmptyString : FSharpFunc<Unit, string>
        {
            internal static readonly EmptyString Instance = new EmptyString();

            internal EmptyString()
            {
            }

            public override string Invoke(Unit _)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns false for every string, null included.
        /// </summary>
        internal sealed class AlwaysFalse : FSharpFunc<string, bool>
        {
            internal static readonly AlwaysFalse Instance = new AlwaysFalse();

            internal AlwaysFalse()
            {
            }

            public override bool Invoke(string value)
            {
                return false;
            }
        }

        /// <summary>
        /// Drops every notification it is given.
        /// </summary>
        internal sealed class IgnoreNotification : FSharpFunc<Notification, Unit>
        {
            internal static readonly IgnoreNotification Instance = new IgnoreNotification();

            internal IgnoreNotification()
            {
            }

            public override Unit Invoke(Notification notification)
            {
                return null;
            }
        }

        /// <summary>
        /// Forwards each notification to mailbox.Post, which queues it and returns without waiting
        /// for the mailbox to process it.
        /// </summary>
        internal sealed class NotificationPoster : FSharpFunc<Notification, Unit>
        {
            public FSharpMailboxProcessor<Notification> mailbox;

            internal NotificationPoster(FSharpMailboxProcessor<Notification> mailbox)
            {
                this.mailbox = mailbox;
            }

            public override Unit Invoke(Notification notification)
            {
                mailbox.Post(notification);
                return null;
            }
        }

        /// <summary>
        /// No-op unit callback. FileSystemFactory passes it as the second argument to
        /// FileSystem.FS.
        /// </summary>
        internal sealed class IgnoreUnit : FSharpFunc<Unit, Unit>
        {
            internal static readonly IgnoreUnit Instance = new IgnoreUnit();

            internal IgnoreUnit()
            {
            }

            public override Unit Invoke(Unit value)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns Some, never None, for any path.
        /// </summary>
        internal sealed class FileSystemFactory : FSharpFunc<string, FSharpOption<IFileSystem>>
        {
            internal static readonly FileSystemFactory Instance = new FileSystemFactory();

            internal FileSystemFactory()
            {
            }

            public override FSharpOption<IFileSystem> Invoke(string path)
            {
                return FSharpOption<IFileSystem>.Some(FileSystem.FS(path, IgnoreUnit.Instance));
            }
        }

        /// <summary>
        /// Innermost wrapper of the curry chain. Applying the last string runs Inner and returns
        /// its string unchanged.
        /// </summary>
        internal sealed class ApplyStringFunc : FSharpFunc<string, string>
        {
            public FSharpFunc<string, string> Inner;

            internal ApplyStringFunc(FSharpFunc<string, string> inner)
            {
                this.Inner = inner;
            }

            public override string Invoke(string arg)
            {
                return Inner.Invoke(arg);
            }
        }

        /// <summary>
        /// Applies one string to Inner and wraps the resulting one-argument function in
        /// ApplyStringFunc.
        /// </summary>
        internal sealed class StringCurry2 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            public FSharpFunc<string, FSharpFunc<string, string>> Inner;

            internal StringCurry2(FSharpFunc<string, FSharpFunc<string, string>> inner)
            {
                this.Inner = inner;
            }

            public override FSharpFunc<string, string> Invoke(string arg)
            {
                FSharpFunc<string, string> next = Inner.Invoke(arg);
                return new ApplyStringFunc(next);
            }
        }

        internal sealed class StringCurry3 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
        {
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> Inner;

            internal StringCurry3(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> inner)
            {
                this.Inner = inner;
            }

            public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string arg)
            {
                FSharpFunc<string, FSharpFunc<string, string>> next = Inner.Invoke(arg);
                return new StringCurry2(next);
            }
        }

        /// <summary>
        /// Each wrapper applies one argument and wraps the partial result in the next smaller
        /// wrapper. For StringCurry4 around g: Invoke("a") gives StringCurry3(g a), Invoke("b")
        /// then gives StringCurry2(g a b), Invoke("c") gives ApplyStringFunc(g a b c), and
        /// Invoke("d") returns g a b c d.
        /// </summary>
        internal sealed class StringCurry4 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>
        {
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>> Inner;

            internal StringCurry4(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>> inner)
            {
                this.Inner = inner;
            }

            public override FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> Invoke(string arg)
            {
                FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> next = Inner.Invoke(arg);
                return new StringCurry3(next);
            }
        }

        internal sealed partial class StringCurry : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>>
        {
            /// <summary>
            /// Five-argument curried string function. The constructor only stores it.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>> Closure;

            internal StringCurry(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>> closure)
            {
                this.Closure = closure;
            }
        }
    }
}
