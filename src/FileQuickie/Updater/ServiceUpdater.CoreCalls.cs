/*
 * Wraps the core state functions and the service's remote-call handlers as F# function objects
 * that F# async and function-passing code can invoke directly. InitFunction, UpdateFunction and
 * DisposeFunction forward to CoreState through shared stateless instances, and BroadcastEvents
 * pushes each new model with its message to every connected client as JSON bytes. PeerApiCall and
 * StorageCommand pick a target by an exact string function name, decode the JSON argument text
 * through DecodeOrFail, and yield an FSharpAsync<object>. FetchPage and PageCallbackAsync read one
 * page of an async entry sequence and record the next page number in a dictionary keyed by
 * callback id. The small Return, Bind and Thunk classes assemble those asyncs from
 * AsyncActivation.Success and AsyncPrimitives.Bind.
 */
namespace FileQuickie.Updater
{
    internal static partial class ServiceUpdater
    {
        internal sealed partial class StringCurry : global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>>>>>
        {
            /// <summary>
            /// Applies the held Closure to the first string and wraps the function it returns in a
            /// StringCurry4 instead of handing it back directly.
            /// </summary>
            public override global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>>>> Invoke(string arg)
            {
                global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.FSharpFunc<string, string>>>> next = this.Closure.Invoke(arg);
                return new StringCurry4(next);
            }
        }

        /// <summary>
        /// Exposes CoreState.init as an F# function value; the tuple it returns holds the initial
        /// model and a list of commands, each of which is given a CoreMsg dispatch function. The
        /// class holds no state, so one shared InitInstance serves every caller.
        /// </summary>
        [global::System.Serializable]
        internal sealed class InitFunction : global::Microsoft.FSharp.Core.FSharpFunc<global::FileQuickie.CoreTypes.Dependencies, global::System.Tuple<global::FileQuickie.CoreTypes.CoreModel, global::Microsoft.FSharp.Collections.FSharpList<global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpFunc<global::FileQuickie.CoreTypes.CoreMsg, global::Microsoft.FSharp.Core.Unit>, global::Microsoft.FSharp.Core.Unit>>>>
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal InitFunction() : base()
            {
            }
            /// <summary>
            /// Forwards the dependencies unchanged; any failure inside init propagates to the
            /// caller.
            /// </summary>
            public override global::System.Tuple<global::FileQuickie.CoreTypes.CoreModel, global::Microsoft.FSharp.Collections.FSharpList<global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpFunc<global::FileQuickie.CoreTypes.CoreMsg, global::Microsoft.FSharp.Core.Unit>, global::Microsoft.FSharp.Core.Unit>>> Invoke(global::FileQuickie.CoreTypes.Dependencies dependencies)
            {
                return global::FileQuickie.CoreState.init(dependencies);
            }

            // Fields
            internal static readonly global::FileQuickie.Updater.ServiceUpdater.InitFunction InitInstance = new global::FileQuickie.Updater.ServiceUpdater.InitFunction();
        }

        /// <summary>
        /// Uses the two-argument optimized closure base so callers that supply message and model
        /// together can invoke it without building an intermediate one-argument function. Like
        /// InitFunction, it is stateless and shared through UpdateInstance.
        /// </summary>
        [global::System.Serializable]
        internal sealed class UpdateFunction : global::Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<global::FileQuickie.CoreTypes.CoreMsg, global::FileQuickie.CoreTypes.CoreModel, global::System.Tuple<global::FileQuickie.CoreTypes.CoreModel, global::Microsoft.FSharp.Collections.FSharpList<global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpFunc<global::FileQuickie.CoreTypes.CoreMsg, global::Microsoft.FSharp.Core.Unit>, global::Microsoft.FSharp.Core.Unit>>>>
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal UpdateFunction() : base()
            {
            }
            /// <summary>
            /// Takes the message first and the model second, the same order it passes them to
            /// CoreState.update, and returns the new model with its commands.
            /// </summary>
            public override global::System.Tuple<global::FileQuickie.CoreTypes.CoreModel, global::Microsoft.FSharp.Collections.FSharpList<global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpFunc<global::FileQuickie.CoreTypes.CoreMsg, global::Microsoft.FSharp.Core.Unit>, global::Microsoft.FSharp.Core.Unit>>> Invoke(global::FileQuickie.CoreTypes.CoreMsg msg, global::FileQuickie.CoreTypes.CoreModel model)
            {
                return global::FileQuickie.CoreState.update(msg, model);
            }

            // Fields
            internal static readonly global::FileQuickie.Updater.ServiceUpdater.UpdateFunction UpdateInstance = new global::FileQuickie.Updater.ServiceUpdater.UpdateFunction();
        }

        /// <summary>
        /// Exposes CoreState.dispose as a model-to-unit function, shared through the stateless
        /// DisposeInstance.
        /// </summary>
        [global::System.Serializable]
        internal sealed class DisposeFunction : global::Microsoft.FSharp.Core.FSharpFunc<global::FileQuickie.CoreTypes.CoreModel, global::Microsoft.FSharp.Core.Unit>
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal DisposeFunction() : base()
            {
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::FileQuickie.CoreTypes.CoreModel model)
            {
                global::FileQuickie.CoreState.dispose(model);
                // F# represents the unit value as null in .NET, so null is the normal return of a
                // unit function.
                return null;
            }

            // Fields
            internal static readonly global::FileQuickie.Updater.ServiceUpdater.DisposeFunction DisposeInstance = new global::FileQuickie.Updater.ServiceUpdater.DisposeFunction();
        }

        /// <summary>
        /// Receives one core event as a tuple of (model, new model, message) and sends it to every
        /// client currently listed in the service.
        /// </summary>
        [global::System.Serializable]
        internal sealed class BroadcastEvents : global::Microsoft.FSharp.Core.FSharpFunc<global::System.Tuple<global::FileQuickie.CoreTypes.CoreModel, global::FileQuickie.CoreTypes.CoreModel, global::FileQuickie.CoreTypes.CoreMsg>, global::Microsoft.FSharp.Core.Unit>
        {
            /// <summary>
            /// The service whose clients dictionary is read at each Invoke, so clients added or
            /// removed between events are picked up on the next broadcast.
            /// </summary>
            public global::Service.FileQuickieService Service;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal BroadcastEvents(global::Service.FileQuickieService service) : base()
            {
                Service = service;
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::System.Tuple<global::FileQuickie.CoreTypes.CoreModel, global::FileQuickie.CoreTypes.CoreModel, global::FileQuickie.CoreTypes.CoreMsg> coreEvent)
            {
                // Only Item2 and Item3 are used; Item1 of the tuple is never read here.
                global::FileQuickie.CoreTypes.CoreModel newModel = coreEvent.Item2;
                global::FileQuickie.CoreTypes.CoreMsg msg = coreEvent.Item3;
                // The Events message is built once per broadcast from the IPC projection of the
                // new model, so every client gets the same content.
                global::FileQuickie.CoreTypes.IPCTypes.IPCServerMessage ipcMessage = global::FileQuickie.CoreTypes.IPCTypes.IPCServerMessage.NewEvents(global::FileQuickie.CoreTypes.IPCTypes.coreModelToIPC(newModel), msg);
                try
                {
                    // Each dictionary value pairs a client's publisher with its subscriber under a
                    // Guid key; only the publisher is used. Changing the dictionary while this
                    // loop runs makes MoveNext throw, and the catch below then ends the broadcast.
                    global::System.Collections.Generic.Dictionary<global::System.Guid, global::System.Tuple<global::Cloudtoid.Interprocess.IPublisher, global::Cloudtoid.Interprocess.ISubscriber>>.ValueCollection.Enumerator enumerator = this.Service.clients.Values.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            global::Cloudtoid.Interprocess.IPublisher publisher = enumerator.Current.Item1;
                            // Encodes the message as JSON with the extra coders from Config.extra,
                            // then as bytes in Encoding.Default, once per client inside the loop.
                            // The result of TryEnqueue is not checked, so a client whose enqueue
                            // does not succeed does not stop the loop.
                            publisher.TryEnqueue(global::System.Text.Encoding.Default.GetBytes(global::Thoth.Json.Net.Encode.Auto.toString<global::FileQuickie.CoreTypes.IPCTypes.IPCServerMessage>(0x04, ipcMessage, null, global::Microsoft.FSharp.Core.FSharpOption<global::Thoth.Json.Net.ExtraCoders>.Some(global::FileQuickie.Config.extra), null)));
                        }
                    }
                    finally
                    {
                        // Disposed in finally so the enumerator is released whether the loop ends
                        // normally or by an exception.
                        enumerator.Dispose();
                    }
                }
                catch (global::System.Exception)
                {
                    // A failed send ends this broadcast; it is not reported.
                }
                // Returns the unit value; the caller learns nothing about which clients received
                // the event.
                return null;
            }
        }

        /// <summary>
        /// Async body that completes at once with the stored value by signalling success on the
        /// given activation context.
        /// </summary>
        [global::System.Serializable]
        internal sealed class SuccessReturn : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<object>, global::Microsoft.FSharp.Control.AsyncReturn>
        {
            public object res;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal  SuccessReturn(object res) : base()
            {
                this.res = res;
            }
            /// <summary>
            /// No work runs here; res was captured when the object was built by ReturnAsync.
            /// </summary>
            public override global::Microsoft.FSharp.Control.AsyncReturn Invoke(global::Microsoft.FSharp.Control.AsyncActivation<object> ctxt)
            {
                return global::Microsoft.FSharp.Control.AsyncActivation<object>.Success(ctxt, res);
            }
        }

        /// <summary>
        /// Lifts a value into an FSharpAsync&lt;object&gt; that completes with it, acting as an
        /// async return; it is stateless and shared through ReturnAsyncInstance.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ReturnAsync : global::Microsoft.FSharp.Core.FSharpFunc<object, global::Microsoft.FSharp.Control.FSharpAsync<object>>
        {
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal  ReturnAsync() : base()
            {
            }
            public override global::Microsoft.FSharp.Control.FSharpAsync<object> Invoke(object res)
            {
                // Each call builds a new async around a new SuccessReturn holding res.
                return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<object>(new SuccessReturn(res));
            }

            // Fields
            internal static readonly global::FileQuickie.Updater.ServiceUpdater.ReturnAsync ReturnAsyncInstance = new global::FileQuickie.Updater.ServiceUpdater.ReturnAsync();
        }

        /// <summary>
        /// Async body that runs computation and then passes its result to binder under the same
        /// activation context, forming a single bind step.
        /// </summary>
        [global::System.Serializable]
        internal sealed class BindAsync : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<object>, global::Microsoft.FSharp.Control.AsyncReturn>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Control.FSharpAsync<object> computation;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Core.FSharpFunc<object, global::Microsoft.FSharp.Control.FSharpAsync<object>> binder;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal  BindAsync(global::Microsoft.FSharp.Control.FSharpAsync<object> computation, global::Microsoft.FSharp.Core.FSharpFunc<object, global::Microsoft.FSharp.Control.FSharpAsync<object>> binder) : base()
            {
                this.computation = computation;
                this.binder = binder;
            }
            /// <summary>
            /// AsyncPrimitives.Bind handles continuation, cancellation and exception flow between
            /// the two steps.
            /// </summary>
            public override global::Microsoft.FSharp.Control.AsyncReturn Invoke(global::Microsoft.FSharp.Control.AsyncActivation<object> ctxt)
            {
                return global::Microsoft.FSharp.Control.AsyncPrimitives.Bind<object, object>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Builds the async for one call into a peer's API; the peer, the function and the JSON
        /// argument text come from the captured fields.
        /// </summary>
        [global::System.Serializable]
        internal sealed class PeerApiCall : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<object>>
        {
            public global::FileQuickie.CoreTypes.ICoreClient<global::FileQuickie.CoreTypes.CoreModel,global::FileQuickie.CoreTypes.CoreMsg> coreClient;
            /// <summary>
            /// Expected to begin with the "Peer:" prefix followed by the device name.
            /// </summary>
            public string propertyName;
            public string funcName;
            public string args;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal  PeerApiCall(global::FileQuickie.CoreTypes.ICoreClient<global::FileQuickie.CoreTypes.CoreModel,global::FileQuickie.CoreTypes.CoreMsg> coreClient, string propertyName, string funcName, string args) : base()
            {
                this.coreClient = coreClient;
                this.propertyName = propertyName;
                this.funcName = funcName;
                this.args = args;
            }
            public override global::Microsoft.FSharp.Control.FSharpAsync<object> Invoke(global::Microsoft.FSharp.Core.Unit _)
            {
                // Drops exactly the prefix length without checking it, so "Peer:laptop" gives
                // "laptop", and a name shorter than five characters makes Substring throw.
                string deviceName = propertyName.Substring("Peer:".Length);
                // The peer is looked up in the client's current model at the time Invoke runs, not
                // when this object was built.
                global::FileQuickie.CoreTypes.Peer peer = coreClient.Model.Peers[deviceName];
                global::Microsoft.FSharp.Control.FSharpAsync<object> call;
                // string.Equals here is ordinal and case-sensitive, so "ping" would not match and
                // would fall through to the final throw.
                if (string.Equals(funcName, "Ping"))
                {
                    // Each branch decodes args into the exact parameter type its API function
                    // takes, then boxes the typed async result so all branches share
                    // FSharpAsync<object>.
                    call = global::Service.AsyncBoxer.Box<global::Microsoft.FSharp.Core.Unit>(
                        peer.Api.Ping.Invoke(global::FileQuickie.Updater.ServiceUpdater.DecodeOrFail<global::Microsoft.FSharp.Core.Unit>(args, args)));
                }
                else if (string.Equals(funcName, "ListEntries"))
                {
                    // ListEntries takes a seven-field tuple (int, int, string, string, string,
                    // bool, bool) and its result is boxed as an array of name and metadata pairs.
                    call = global::Service.AsyncBoxer.Box<global::System.Tuple<string, global::Shared.EntryMetadata>[]>(
                        peer.Api.ListEntries.Invoke(global::FileQuickie.Updater.ServiceUpdater.DecodeOrFail<global::System.Tuple<int, int, string, string, string, bool, bool>>(args, args)));
                }
                else if (string.Equals(funcName, "GetEntryInfo"))
                {
                    // GetEntryInfo decodes a single string argument; its optional metadata result
                    // is boxed as is, so a missing entry still completes normally.
                    call = global::Service.AsyncBoxer.Box<global::Microsoft.FSharp.Core.FSharpOption<global::Shared.EntryMetadata>>(
                        peer.Api.GetEntryInfo.Invoke(global::FileQuickie.Updater.ServiceUpdater.DecodeOrFail<string>(args, args)));
                }
                else if (string.Equals(funcName, "PathOperations"))
                {
                    // PathOperations decodes a PeerPathOperations value and yields a bool.
                    call = global::Service.AsyncBoxer.Box<bool>(
                        peer.Api.PathOperations.Invoke(global::FileQuickie.Updater.ServiceUpdater.DecodeOrFail<global::FileQuickie.CoreTypes.PeerPathOperations>(args, args)));
                }
                else if (string.Equals(funcName, "SharePath"))
                {
                    // SharePath decodes a single string and yields a (string, Guid, member list)
                    // tuple.
                    call = global::Service.AsyncBoxer.Box<global::System.Tuple<string, global::System.Guid, global::Microsoft.FSharp.Collections.FSharpList<global::Shared.ShareMember>>>(
                        peer.Api.SharePath.Invoke(global::FileQuickie.Updater.ServiceUpdater.DecodeOrFail<string>(args, args)));
                }
                else
                {
                    // An unknown function name throws here, synchronously from Invoke, before any
                    // async is built, so the caller sees the exception at creation time rather
                    // than when the async runs.
                    throw new global::Microsoft.FSharp.Core.MatchFailureException("C:\\Users\\devuser\\source\\repos\\SAFEFileQuickie\\src\\Service\\Service.Linux\\..\\Service\\FileQuickieService.fs", 0x196, 0x42);
                }
                // Binding through the shared ReturnAsync passes the boxed peer result on
                // unchanged.
                global::Microsoft.FSharp.Core.FSharpFunc<object, global::Microsoft.FSharp.Control.FSharpAsync<object>> binder = ReturnAsync.ReturnAsyncInstance;
                return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<object>(
                    new BindAsync(call, binder));
            }
        }

        /// <summary>
        /// Async body that completes at once with the value StorageCommand has already computed.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ResultReturn : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<object>, global::Microsoft.FSharp.Control.AsyncReturn>
        {
            public object res;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal  ResultReturn(object res) : base()
            {
                this.res = res;
            }
            public override global::Microsoft.FSharp.Control.AsyncReturn Invoke(global::Microsoft.FSharp.Control.AsyncActivation<object> ctxt)
            {
                return global::Microsoft.FSharp.Control.AsyncActivation<object>.Success(ctxt, res);
            }
        }

        /// <summary>
        /// Runs one operation against the string storage in the client's dependencies and wraps its
        /// result in an async.
        /// </summary>
        [global::System.Serializable]
        internal sealed class StorageCommand : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<object>>
        {
            public global::FileQuickie.CoreTypes.ICoreClient<global::FileQuickie.CoreTypes.CoreModel,global::FileQuickie.CoreTypes.CoreMsg> coreClient;
            public string funcName;
            public string args;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal  StorageCommand(global::FileQuickie.CoreTypes.ICoreClient<global::FileQuickie.CoreTypes.CoreModel,global::FileQuickie.CoreTypes.CoreMsg> coreClient, string funcName, string args) : base()
            {
                this.coreClient = coreClient;
                this.funcName = funcName;
                this.args = args;
            }
            public override global::Microsoft.FSharp.Control.FSharpAsync<object> Invoke(global::Microsoft.FSharp.Core.Unit _)
            {
                // Storage is read from the client's current model each time Invoke runs.
                global::FileQuickie.CoreTypes.StringStorage stringStorage = coreClient.Model.Dependencies.Storage;
                object result;
                if (string.Equals(funcName, "Get"))
                {
                    // Unlike PeerApiCall, storage functions are invoked synchronously here, so the
                    // work is done and the result boxed before the returned async ever runs.
                    result = stringStorage.Get.Invoke(global::FileQuickie.Updater.ServiceUpdater.DecodeOrFail<string>(args, args));
                }
                else if (string.Equals(funcName, "Set"))
                {
                    // Set expects its JSON arguments as a (key, value) pair.
                    global::System.Tuple<string, string> keyAndValue = global::FileQuickie.Updater.ServiceUpdater.DecodeOrFail<global::System.Tuple<string, string>>(args, args);
                    // InvokeFast applies the curried Set to both strings in one call; its unit
                    // result is boxed as null.
                    result = global::Microsoft.FSharp.Core.FSharpFunc<string, string>.InvokeFast<global::Microsoft.FSharp.Core.Unit>(stringStorage.Set, keyAndValue.Item1, keyAndValue.Item2);
                }
                else if (string.Equals(funcName, "Clear"))
                {
                    // Clear takes only the unit value, passed as null.
                    result = stringStorage.Clear.Invoke(null);
                }
                else
                {
                    // An unmatched function name throws from Invoke before any storage call and
                    // before any async is built.
                    throw new global::Microsoft.FSharp.Core.MatchFailureException("C:\\Users\\devuser\\source\\repos\\SAFEFileQuickie\\src\\Service\\Service.Linux\\..\\Service\\FileQuickieService.fs", 0x1a4, 0x42);
                }
                // The async only hands back the value computed above; running it repeats no
                // storage work.
                return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<object>(new ResultReturn(result));
            }
        }

        /// <summary>
        /// Async body that completes at once with the stored value.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ValueReturn : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<object>, global::Microsoft.FSharp.Control.AsyncReturn>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public object value;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal  ValueReturn(object value) : base()
            {
                this.value = value;
            }
            public override global::Microsoft.FSharp.Control.AsyncReturn Invoke(global::Microsoft.FSharp.Control.AsyncActivation<object> ctxt)
            {
                return global::Microsoft.FSharp.Control.AsyncActivation<object>.Success(ctxt, value);
            }
        }

        /// <summary>
        /// Lets a fetched page be returned from a delayed async as an object.
        /// </summary>
        [global::System.Serializable]
        internal sealed class PageAsync : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<object>>
        {
            public global::System.Tuple<string, global::Shared.EntryMetadata>[] page;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal  PageAsync(global::System.Tuple<string, global::Shared.EntryMetadata>[] page) : base()
            {
                this.page = page;
            }
            public override global::Microsoft.FSharp.Control.FSharpAsync<object> Invoke(global::Microsoft.FSharp.Core.Unit _)
            {
                // The page array is returned as is, including an empty array.
                return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<object>(new ValueReturn(page));
            }
        }

        /// <summary>
        /// Continuation that ignores its unit input and returns a computation built in advance, so
        /// it can follow a unit step in a bind.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ComputationThunk : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<object>>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Control.FSharpAsync<object> computation2;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal  ComputationThunk(global::Microsoft.FSharp.Control.FSharpAsync<object> computation2) : base()
            {
                this.computation2 = computation2;
            }
            public override global::Microsoft.FSharp.Control.FSharpAsync<object> Invoke(global::Microsoft.FSharp.Core.Unit _)
            {
                return computation2;
            }
        }

        /// <summary>
        /// Async body that runs computation1 for its effect and then runs the async produced by
        /// part2.
        /// </summary>
        [global::System.Serializable]
        internal sealed class SequentialBind : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<object>, global::Microsoft.FSharp.Control.AsyncReturn>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation1;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<object>> part2;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal SequentialBind(global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> computation1, global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<object>> part2) : base()
            {
                this.computation1 = computation1;
                this.part2 = part2;
            }
            public override global::Microsoft.FSharp.Control.AsyncReturn Invoke(global::Microsoft.FSharp.Control.AsyncActivation<object> ctxt)
            {
                // The unit result of computation1 is the input passed to part2.
                return global::Microsoft.FSharp.Control.AsyncPrimitives.Bind<object, global::Microsoft.FSharp.Core.Unit>(ctxt, computation1, part2);
            }
        }

        /// <summary>
        /// Continuation for FetchPage: after a page has been read it updates the paging entry for
        /// callBackId and then returns the page.
        /// </summary>
        [global::System.Serializable]
        internal sealed class PageCallbackAsync : global::Microsoft.FSharp.Core.FSharpFunc<global::System.Tuple<string, global::Shared.EntryMetadata>[], global::Microsoft.FSharp.Control.FSharpAsync<object>>
        {
            /// <summary>
            /// Maps each callback id to the next page number to read and the sequence it pages
            /// through.
            /// </summary>
            public global::System.Collections.Generic.Dictionary<System.Guid, global::System.Tuple<int, global::FSharp.Control.IAsyncEnumerable<global::System.Tuple<string, global::Shared.EntryMetadata>>>> sequenceIds;
            public System.Guid callBackId;
            /// <summary>
            /// The pageNum and seq ref cells are shared with FetchPage and read for their contents
            /// at the time Invoke runs.
            /// </summary>
            public global::Microsoft.FSharp.Core.FSharpRef<int> pageNum;
            public global::Microsoft.FSharp.Core.FSharpRef<global::FSharp.Control.IAsyncEnumerable<global::System.Tuple<string, global::Shared.EntryMetadata>>> seq;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal PageCallbackAsync(global::System.Collections.Generic.Dictionary<System.Guid, global::System.Tuple<int, global::FSharp.Control.IAsyncEnumerable<global::System.Tuple<string, global::Shared.EntryMetadata>>>> sequenceIds, System.Guid callBackId, global::Microsoft.FSharp.Core.FSharpRef<int> pageNum, global::Microsoft.FSharp.Core.FSharpRef<global::FSharp.Control.IAsyncEnumerable<global::System.Tuple<string, global::Shared.EntryMetadata>>> seq) : base()
            {
                this.sequenceIds = sequenceIds;
                this.callBackId = callBackId;
                this.pageNum = pageNum;
                this.seq = seq;
            }
            public override global::Microsoft.FSharp.Control.FSharpAsync<object> Invoke(global::System.Tuple<string, global::Shared.EntryMetadata>[] page)
            {
                global::Microsoft.FSharp.Control.FSharpAsync<global::Microsoft.FSharp.Core.Unit> part1;
                // An empty page means no items remained after the skip, so the entry for this
                // callback is removed; Remove on a missing key simply returns false.
                if (page.Length == 0)
                {
                    sequenceIds.Remove(callBackId);
                    // Both branches do their bookkeeping right here, while Invoke runs, and use a
                    // no-op async as the first step.
                    part1 = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                else
                {
                    // Stores the page number plus one with the same sequence, overwriting or
                    // adding the entry, so after reading page 0 the entry holds 1; a short but
                    // non-empty page still advances, and the next fetch then returns an empty
                    // page.
                    sequenceIds[callBackId] =
                        new System.Tuple<int, global::FSharp.Control.IAsyncEnumerable<global::System.Tuple<string, global::Shared.EntryMetadata>>>(pageNum.contents + 0x01, this.seq.contents);
                    part1 = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
                }
                // The page, empty or not, is the result the caller receives, so an empty array
                // tells the caller the sequence is done.
                global::Microsoft.FSharp.Control.FSharpAsync<object> delay = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<object>(new PageAsync(page));
                global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<object>> part2 = new ComputationThunk(delay);
                // Sequences the no-op bookkeeping step before the delayed page result.
                return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<object>(new SequentialBind(part1, part2));
            }
        }

        /// <summary>
        /// Async body that reads one page array and passes it to the PageCallbackAsync binder.
        /// </summary>
        [global::System.Serializable]
        internal sealed class BindPageAsync : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<object>, global::Microsoft.FSharp.Control.AsyncReturn>
        {
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Control.FSharpAsync<global::System.Tuple<string, global::Shared.EntryMetadata>[]> computation;
            [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
            public global::Microsoft.FSharp.Core.FSharpFunc<global::System.Tuple<string, global::Shared.EntryMetadata>[], global::Microsoft.FSharp.Control.FSharpAsync<object>> binder;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal BindPageAsync(global::Microsoft.FSharp.Control.FSharpAsync<global::System.Tuple<string, global::Shared.EntryMetadata>[]> computation, global::Microsoft.FSharp.Core.FSharpFunc<global::System.Tuple<string, global::Shared.EntryMetadata>[], global::Microsoft.FSharp.Control.FSharpAsync<object>> binder) : base()
            {
                this.computation = computation;
                this.binder = binder;
            }
            public override global::Microsoft.FSharp.Control.AsyncReturn Invoke(global::Microsoft.FSharp.Control.AsyncActivation<object> ctxt)
            {
                return global::Microsoft.FSharp.Control.AsyncPrimitives.Bind<object, global::System.Tuple<string, global::Shared.EntryMetadata>[]>(ctxt, computation, binder);
            }
        }

        /// <summary>
        /// Builds the async that reads the page numbered by pageNum from seq and records the next
        /// position through PageCallbackAsync.
        /// </summary>
        [global::System.Serializable]
        internal sealed class FetchPage : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<object>>
        {
            public global::System.Collections.Generic.Dictionary<System.Guid, System.Tuple<int, global::FSharp.Control.IAsyncEnumerable<global::System.Tuple<string, global::Shared.EntryMetadata>>>> sequenceIds;
            public System.Guid callBackId;
            /// <summary>
            /// Raw call arguments; index 1 must hold an optional page size.
            /// </summary>
            public object[] args;
            public global::Microsoft.FSharp.Core.FSharpRef<int> pageNum;
            public global::Microsoft.FSharp.Core.FSharpRef<global::FSharp.Control.IAsyncEnumerable<global::System.Tuple<string, global::Shared.EntryMetadata>>> seq;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal FetchPage(global::System.Collections.Generic.Dictionary<System.Guid, System.Tuple<int, global::FSharp.Control.IAsyncEnumerable<global::System.Tuple<string, global::Shared.EntryMetadata>>>> sequenceIds, System.Guid callBackId, object[] args, global::Microsoft.FSharp.Core.FSharpRef<int> pageNum, global::Microsoft.FSharp.Core.FSharpRef<global::FSharp.Control.IAsyncEnumerable<global::System.Tuple<string, global::Shared.EntryMetadata>>> seq) : base()
            {
                this.sequenceIds = sequenceIds;
                this.callBackId = callBackId;
                this.args = args;
                this.pageNum = pageNum;
                this.seq = seq;
            }
            public override global::Microsoft.FSharp.Control.FSharpAsync<object> Invoke(global::Microsoft.FSharp.Core.Unit _)
            {
                // Used when no page size was supplied.
                int defaultPageSize = 100;
                // A None option is null in .NET, which this cast accepts; a value of any other
                // type makes the cast throw, and an array with fewer than two items makes the
                // index throw.
                global::Microsoft.FSharp.Core.FSharpOption<int> requestedPageSize = (global::Microsoft.FSharp.Core.FSharpOption<int>)args[1];
                // Takes the supplied size, or 100 when it is None.
                int pageSize = global::Microsoft.FSharp.Core.OptionModule.DefaultValue<int>(defaultPageSize, requestedPageSize);
                // Skips pageNum times pageSize items and takes the next pageSize into an array;
                // for page 2 with size 100 that skips 200 and returns items 200 to 299. The skip
                // starts from the beginning of seq on every fetch.
                global::Microsoft.FSharp.Control.FSharpAsync<global::System.Tuple<string, global::Shared.EntryMetadata>[]> computation = global::FSharp.Control.AsyncSeq
                    .toArrayAsync<global::System.Tuple<string, global::Shared.EntryMetadata>>(
                        global::FSharp.Control.AsyncSeq
                            .take<global::System.Tuple<string, global::Shared.EntryMetadata>>(pageSize,
                                global::FSharp.Control.AsyncSeq
                                    .skip<global::System.Tuple<string, global::Shared.EntryMetadata>>(
                                        pageNum.contents * pageSize,
                                        seq.contents)));
                // The binder gets the same dictionary and ref cells, so the update it makes refers
                // to this callback's entry.
                global::Microsoft.FSharp.Core.FSharpFunc<global::System.Tuple<string, global::Shared.EntryMetadata>[], global::Microsoft.FSharp.Control.FSharpAsync<object>> binder = new PageCallbackAsync(sequenceIds, callBackId, pageNum, seq);
                // Reading the page and updating the dictionary happen only when the returned async
                // is run.
                return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<object>(new BindPageAsync(computation, binder));
            }
        }

        /// <summary>
        /// Async body that completes at once with the stored value.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ResultAsyncReturn : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.AsyncActivation<object>, global::Microsoft.FSharp.Control.AsyncReturn>
        {
            public object res;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal  ResultAsyncReturn(object res) : base()
            {
                this.res = res;
            }
            public override global::Microsoft.FSharp.Control.AsyncReturn Invoke(global::Microsoft.FSharp.Control.AsyncActivation<object> ctxt)
            {
                return global::Microsoft.FSharp.Control.AsyncActivation<object>.Success(ctxt, res);
            }
        }

        /// <summary>
        /// Continuation that ignores its unit input and returns an async completing with the value
        /// captured at construction.
        /// </summary>
        [global::System.Serializable]
        internal sealed class ResultAsync : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Control.FSharpAsync<object>>
        {
            public object res;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal  ResultAsync(object res) : base()
            {
                this.res = res;
            }
            public override global::Microsoft.FSharp.Control.FSharpAsync<object> Invoke(global::Microsoft.FSharp.Core.Unit _)
            {
                return global::Microsoft.FSharp.Control.AsyncPrimitives.MakeAsync<object>(new ResultAsyncReturn(res));
            }
        }

        /// <summary>
        /// Adapts a string-taking sink into a unit function by calling it with a null string.
        /// </summary>
        [global::System.Serializable]
        internal sealed class UnitSink : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit, global::Microsoft.FSharp.Core.Unit>
        {
            public global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.Unit> Sink;
            [global::System.Diagnostics.DebuggerNonUserCode()]
            internal  UnitSink(global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.Unit> sink) : base()
            {
                this.Sink = sink;
            }
            public override global::Microsoft.FSharp.Core.Unit Invoke(global::Microsoft.FSharp.Core.Unit _)
            {
                // Passes null as the string argument; whatever Sink does with null decides the
                // outcome.
                return Sink.Invoke(null);
            }
        }

        [global::System.Serializable]
        internal sealed partial class SinkWrapper : global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.Unit>
        {
            /// <summary>
            /// The string consumer this wrapper holds.
            /// </summary>
            public global::Microsoft.FSharp.Core.FSharpFunc<string, global::Microsoft.FSharp.Core.Unit> Sink;
        }
    }
}
