/*
 * Shared helpers for the networking code. Fixed TLS/socket error texts and log area names live in
 * constant-only classes. Small adapters turn non-generic enumerations into typed ones.
 * SocketInformation exposes a plain socket's endpoints, and PrefixedLogWriter forwards log entries
 * to another writer. AsyncDispatcher routes callbacks and event handlers to the synchronization
 * context that was current when it was created, either calling them inline, posting them, or
 * posting and waiting, until Complete is called once.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.ComponentModel;
#region SecureSocketMessages
namespace Rebex.Net{
/// <summary>
/// Constant-only holder of message texts; the {0} and {1} placeholders in some entries are left for
/// the caller to fill in, for example with the End method name or the certificate and host names.
/// </summary>
internal class SecureSocketMessages{
public const string SocketParametersInUse="Cannot change parameters that are being used for a socket at the moment.";
public const string EndAlreadyCalled="End{0} was already called for this operation.";
public const string StreamSocketsOnly="Only stream sockets are supported.";
public const string NonBlockingNotSupported="Non-blocking sockets are not supported.";
public const string TcpSocketsOnly="Only TCP sockets are supported.";
public const string CannotListenOnSecuredSocket="Unable to listen on a secured socket.";
public const string SocketAlreadySecured="Socket is already secured.";
public const string SocketNotSecured="Socket has not been secured yet.";
public const string NoAcceptedCertificateAuthorities="Certificate policy set to request client certificate, but no accepted certificate authorities were specified.";
public const string SessionAlreadyCached="This session was already added into session cache.";
public const string SecureCommunicationError="An exception in secure communication has occurred.";
public const string ProtocolVersionNotAllowed="TLS/SSL protocol version not specified or not allowed.";
public const string ServerVersionNotEnabled="Server is trying to use a version of TLS/SSL protocol that is not enabled at the client.";
public const string ServerVersionNotSupported="Server is trying to use a version of TLS/SSL protocol that is not supported by the client.";
public const string ServerVersionTooHigh="Server is trying to use a higher version of the TLS/SSL protocol that requested by the client.";
public const string DisallowedProtocolVersion="Disallowed TLS/SSL protocol version.";
public const string UnsupportedProtocolVersion="Unsupported TLS/SSL protocol version.";
public const string UnsupportedCipherSuite="Unsupported cipher suite.";
public const string UnsupportedMacAlgorithm="Unsupported MAC algorithm.";
public const string UnsupportedAlgorithm="Unsupported algorithm.";
public const string UnexpectedAlgorithm="Unexpected algorithm.";
public const string UnsupportedEntity="Unsupported entity.";
public const string MissingChangeCipherSpec="Received Finished, but the preceding ChangeCipherSpec was missing.";
public const string UnknownHandshakeMessage="Received unknown handshake message.";
public const string InvalidMessage="Invalid {0} message.";
public const string InvalidSessionId="Message with invalid SessionID.";
public const string InvalidFinishedVerifyData="Invalid Finished verify data.";
public const string NoSupportedCipher="Client provided no supported cipher.";
public const string ClientOnlySupportsSsl2="Client only supports the deprecated SSL 2.0 protocol";
public const string ReceivedUnexpected="Received unexpected {0}.";
public const string UnencryptedApplicationData="Received unencrypted application data.";
public const string UnsupportedSsl2Message="Received unsupported and deprecated SSL 2.0 message.";
public const string ConnectionClosedByRemote="Connection was closed by the remote connection end.";
public const string SocketClosed="Socket was closed.";
public const string InvalidEndArgument="Invalid argument for End{0} method.";
public const string CertificateVerifierException="An exception occurred in certificate verifier.";
public const string CertificateRequestHandlerException="An exception occurred in certificate request handler.";
public const string CertificateRejectedBad="Server certificate was rejected by the verifier because it is bad.";
public const string CertificateRejectedUnsupported="Server certificate was rejected by the verifier because it is unsupported.";
public const string CertificateRejectedRevoked="Server certificate was rejected by the verifier because it is revoked.";
public const string CertificateRejectedExpired="Server certificate was rejected by the verifier because it has expired.";
public const string CertificateRejectedUnknownAuthority="Server certificate was rejected by the verifier because of an unknown certificate authority.";
public const string CertificateRejectedNameMismatch="Server certificate was rejected by the verifier because the certificate's common name '{0}' does not match the hostname '{1}'.";
public const string CertificateRejectedOther="Server certificate was rejected by the verifier because of other problem.";
public const string RevocationCheckFailed="Unable to perform revocation check of the server certificate.";
public const string ReceivedFromClient="Received {0} from a client.";
public const string ReceivedFromServer="Received {0} from a server.";
public const string ServerCertificateMissing="Received ServerHelloDone, but the certificate was not received from the server.";
public const string UnexpectedAnonymousCertificate="Received unexpected Certificate while negotiating anonymous cipher.";
public const string HandshakeAlreadyPending="Received ServerHelloDone, but another handshake is already pending.";
public const string ServerKeyExchangeSignatureInvalid="Unable to verify ServerKeyExchange signature.";
public const string ServerKeyExchangeMissing="ServerKeyExchange message was not sent by the server.";
public const string InvalidExportableKeyLength="Invalid key length for exportable cipher.";
public const string SilentUnprotectNotPossible="Silent unprotect is not possible at the moment, because sending or receiving is in progress.";
public const string OperationTimedOut="The operation was not completed within the specified time limit.";
public const string TimeoutOutOfRange="Timeout is out of range of valid values.";
public const string ChainEmpty="The chain is empty.";
public const string ChainMissingPrivateKey="The first certificate in the chain does not have an associated private key.";
public const string OperationNotSupportedOnSocket="The operation is not supported on the undelying socket type.";
#region SecureSocketMessages
/// <summary>
/// The private constructor keeps the class from being instantiated, so it is used only through its
/// constants.
/// </summary>
private SecureSocketMessages(){
}
#endregion SecureSocketMessages
}
}
#endregion SecureSocketMessages
#region EnumerableAdapters
namespace Rebex{
internal class EnumerableAdapters{
#region AsGeneric
/// <summary>
/// Wraps a non-generic enumerator so it can be consumed as IEnumerator&lt;T&gt;; each element is
/// cast only when Current is read.
/// </summary>
public static System.Collections.Generic.IEnumerator<T>AsGeneric<T>(System.Collections.IEnumerator source){
return new GenericEnumerator<T>(source);
}
#endregion AsGeneric
#region Cast
/// <summary>
/// Lazy iterator: nothing is read from source until enumeration starts, and each item is cast as it
/// is yielded, so a mismatched item throws InvalidCastException at that point rather than up front
/// (a null item with a value-type T throws NullReferenceException).
/// </summary>
public static System.Collections.Generic.IEnumerable<T>Cast<T>(System.Collections.IEnumerable source){
foreach(object item in source){
yield return (T)item;
}
}
#endregion Cast
#region GenericEnumerator
/// <summary>
/// Delegates every operation to the wrapped non-generic enumerator; only the typed Current adds a
/// cast.
/// </summary>
private class GenericEnumerator<T0>:System.Collections.Generic.IEnumerator<T0>,System.IDisposable,System.Collections.IEnumerator{
#region inner
private readonly System.Collections.IEnumerator inner;
#endregion inner
#region GenericEnumerator
public GenericEnumerator(System.Collections.IEnumerator inner){
this.inner=inner;
}
#endregion GenericEnumerator
#region Current
public T0 Current{
// Cast from object on every read; the typed view holds no copy of the current element.
get{return (T0)this.inner.Current;}
}
#endregion Current
#region Dispose
/// <summary>
/// Nothing is released here, so disposing the adapter leaves the wrapped enumerator and any
/// resource behind it untouched.
/// </summary>
public void Dispose(){
}
#endregion Dispose
#region System.Collections.IEnumerator.Current
System.Object System.Collections.IEnumerator.Current{
get{return this.inner.Current;}
}
#endregion System.Collections.IEnumerator.Current
#region MoveNext
public bool MoveNext(){
return this.inner.MoveNext();
}
#endregion MoveNext
#region Reset
public void Reset(){
this.inner.Reset();
}
#endregion Reset
}
#endregion GenericEnumerator
}
}
#endregion EnumerableAdapters
#region SocketInformation
namespace Rebex.Net{
/// <summary>
/// Represents information about cleartext socket.
/// </summary>
public class SocketInformation{
#region socket
/// <summary>
/// Endpoints are read from this socket on every property access, so they reflect its current state
/// rather than a snapshot taken at construction.
/// </summary>
private readonly System.Net.Sockets.Socket socket;
#endregion socket
#region SocketInformation
internal SocketInformation(System.Net.Sockets.Socket socket){
this.socket=socket;
}
#endregion SocketInformation
#region LocalEndPoint
/// <summary>
/// Gets the local endpoint.
/// </summary>
public System.Net.EndPoint LocalEndPoint{
get{return this.socket.LocalEndPoint;}
}
#endregion LocalEndPoint
#region RemoteEndPoint
/// <summary>
/// Gets the remote endpoint.
/// </summary>
public System.Net.EndPoint RemoteEndPoint{
get{return this.socket.RemoteEndPoint;}
}
#endregion RemoteEndPoint
}
}
#endregion SocketInformation
#region NoteAttribute
namespace Annotations{
internal class NoteAttribute:System.Attribute{
#region NoteAttribute
public NoteAttribute(string str){
}
#endregion NoteAttribute
}
}
#endregion NoteAttribute
#region AsyncDispatcher
namespace Rebex.Threading{
/// <summary>
/// One instance serves one operation: callbacks can be posted or sent any number of times until
/// Complete runs, after which every call throws InvalidOperationException.
/// </summary>
internal class AsyncDispatcher:System.IDisposable{
#region operation
private readonly System.ComponentModel.AsyncOperation operation;
#endregion operation
#region waitHandle
private System.Threading.ManualResetEvent waitHandle;
#endregion waitHandle
#region completed
private bool completed;
#endregion completed
#region AsyncDispatcher
internal AsyncDispatcher(){
// AsyncOperationManager captures the SynchronizationContext current on the constructing thread, so
// the thread that creates the dispatcher decides where later callbacks run.
this.operation=System.ComponentModel.AsyncOperationManager.CreateOperation(this);
}
#endregion AsyncDispatcher
#region IsFreeThreaded
/// <summary>
/// True when there is no context or it is exactly the base SynchronizationContext type, which has
/// no thread affinity; then callbacks are simply invoked on the calling thread instead of being
/// marshalled.
/// </summary>
private bool IsFreeThreaded{
get{
if(this.operation.SynchronizationContext!=null){
return this.operation.SynchronizationContext.GetType()==typeof(System.Threading.SynchronizationContext);
}
return true;
}
}
#endregion IsFreeThreaded
#region EnsureNotCompleted
private void EnsureNotCompleted(){
if(this.completed){
throw new System.InvalidOperationException("Operation already completed.");
}
}
#endregion EnsureNotCompleted
#region Complete
/// <summary>
/// invokeDirectly forces an inline call even under a thread-bound context; otherwise
/// PostOperationCompleted marshals the callback and ends the AsyncOperation, so no further posts
/// through it are possible.
/// </summary>
public void Complete<T>(bool invokeDirectly,System.Action<T>callback,T state){
this.EnsureNotCompleted();
if(invokeDirectly||this.IsFreeThreaded){
callback(state);
}
else{
System.Threading.SendOrPostCallback postCallback=new System.Threading.SendOrPostCallback(AsyncDispatcher.InvokeCompletion<T>);
// Callback and state travel in an object array because SendOrPostCallback accepts a single object;
// InvokeCompletion unpacks them in the same order.
this.operation.PostOperationCompleted(postCallback,new object[]{callback,state});
}
// The flag is set only after the inline callback returns or the completion has been queued.
this.completed=true;
}
#endregion Complete
#region InvokeCompletion
private static void InvokeCompletion<T>(object data){
object[]items=(object[])data;
System.Action<T>callback=(System.Action<T>)items[0];
T state=(T)items[1];
callback(state);
}
#endregion InvokeCompletion
#region Post
/// <summary>
/// Fire-and-forget: under a thread-bound context this returns as soon as the callback is queued,
/// without waiting for it to run.
/// </summary>
public void Post<T>(System.Action<T>callback,T state){
this.EnsureNotCompleted();
if(this.IsFreeThreaded){
callback(state);
return;
}
System.Threading.SendOrPostCallback postCallback=new System.Threading.SendOrPostCallback(AsyncDispatcher.InvokeCallback<T>);
// The third slot is null so InvokeCallback signals no wait handle for posted calls.
this.operation.Post(postCallback,new object[]{callback,state,null});
}
#endregion Post
#region Post
/// <summary>
/// Same as the Action overload, but the event handler, sender and args are packed for
/// InvokeEventHandler, again with a null wait slot.
/// </summary>
public void Post<T>(System.EventHandler<T>handler,object sender,T args)where T:System.EventArgs{
this.EnsureNotCompleted();
if(this.IsFreeThreaded){
handler(sender,args);
return;
}
System.Threading.SendOrPostCallback postCallback=new System.Threading.SendOrPostCallback(AsyncDispatcher.InvokeEventHandler<T>);
this.operation.Post(postCallback,new object[]{handler,sender,args,null});
}
#endregion Post
#region Send
/// <summary>
/// Blocking variant: under a thread-bound context the callback is posted and the calling thread
/// waits until it has run on the context's thread.
/// </summary>
public void Send<T>(System.Action<T>callback,T state){
this.EnsureNotCompleted();
if(this.IsFreeThreaded){
callback(state);
return;
}
// A single ManualResetEvent is created lazily and reused; Reset clears the signal left by the
// previous Send so this wait cannot pass early.
if(this.waitHandle==null){
this.waitHandle=new System.Threading.ManualResetEvent(false);
}
else{
this.waitHandle.Reset();
}
System.Threading.SendOrPostCallback postCallback=new System.Threading.SendOrPostCallback(AsyncDispatcher.InvokeCallback<T>);
// The wait handle goes in the third slot; InvokeCallback sets it when the callback finishes, which
// releases the WaitOne below.
this.operation.Post(postCallback,new object[]{callback,state,this.waitHandle});
this.waitHandle.WaitOne();
}
#endregion Send
#region Send
/// <summary>
/// Event-handler form of the blocking Send; the wait handle sits in the fourth slot, after handler,
/// sender and args.
/// </summary>
public void Send<T>(System.EventHandler<T>handler,object sender,T args)where T:System.EventArgs{
this.EnsureNotCompleted();
if(this.IsFreeThreaded){
handler(sender,args);
return;
}
if(this.waitHandle==null){
this.waitHandle=new System.Threading.ManualResetEvent(false);
}
else{
this.waitHandle.Reset();
}
System.Threading.SendOrPostCallback postCallback=new System.Threading.SendOrPostCallback(AsyncDispatcher.InvokeEventHandler<T>);
this.operation.Post(postCallback,new object[]{handler,sender,args,this.waitHandle});
this.waitHandle.WaitOne();
}
#endregion Send
#region InvokeCallback
/// <summary>
/// Runs on the context's thread. Expects the array [callback, state, wait handle or null].
/// </summary>
private static void InvokeCallback<T>(object data){
object[]items=(object[])data;
System.Action<T>callback=(System.Action<T>)items[0];
T state=(T)items[1];
try{
callback(state);
}
finally{
System.Threading.ManualResetEvent done=(System.Threading.ManualResetEvent)items[2];
if(done!=null){
done.Set();
}
}
}
#endregion InvokeCallback
#region InvokeEventHandler
/// <summary>
/// Expects the array [handler, sender, args, wait handle or null]; signals in finally for the same
/// reason as InvokeCallback.
/// </summary>
private static void InvokeEventHandler<T>(object data)where T:System.EventArgs{
object[]items=(object[])data;
System.EventHandler<T>handler=(System.EventHandler<T>)items[0];
object sender=items[1];
T args=(T)items[2];
try{
handler(sender,args);
}
finally{
System.Threading.ManualResetEvent done=(System.Threading.ManualResetEvent)items[3];
if(done!=null){
done.Set();
}
}
}
#endregion InvokeEventHandler
#region Dispose
/// <summary>
/// The wait handle is closed only on an explicit Dispose; the reference is cleared in both cases,
/// so a later Send creates a fresh event.
/// </summary>
protected virtual void Dispose(bool disposing){
if(disposing){
if(this.waitHandle!=null){
this.waitHandle.Close();
}
}
this.waitHandle=null;
}
#endregion Dispose
#region Dispose
public void Dispose(){
this.Dispose(true);
System.GC.SuppressFinalize(this);
}
#endregion Dispose
}
}
#endregion AsyncDispatcher
#region DisposableStream
namespace Rebex{
/// <summary>
/// Gives stream subclasses a single DisposeResources hook in place of overriding Dispose(bool)
/// themselves.
/// </summary>
internal abstract class DisposableStream:System.IO.Stream,System.IDisposable{
#region DisposableStream
protected DisposableStream(){
}
#endregion DisposableStream
#region DisposeResources
protected virtual void DisposeResources(){
}
#endregion DisposeResources
#region Dispose
/// <summary>
/// DisposeResources runs only for an explicit Dispose or Close (disposing is true), not when called
/// with false, and always before the base Stream cleanup.
/// </summary>
protected override void Dispose(bool disposing){
if(disposing){
this.DisposeResources();
}
base.Dispose(disposing);
}
#endregion Dispose
}
}
#endregion DisposableStream
#region LogAreas
namespace Rebex{
/// <summary>
/// Fixed area labels for log entries; note the Tls and Ssh values are upper-case strings.
/// </summary>
internal class LogAreas{
#region Info
public const string Info="Info";
#endregion Info
#region Command
public const string Command="Command";
#endregion Command
#region Response
public const string Response="Response";
#endregion Response
#region Batch
public const string Batch="Batch";
#endregion Batch
#region Proxy
public const string Proxy="Proxy";
#endregion Proxy
#region Tls
public const string Tls="TLS";
#endregion Tls
#region Ssh
public const string Ssh="SSH";
#endregion Ssh
}
}
#endregion LogAreas
#region BackgroundOperationAttribute
namespace Rebex{
/// <summary>
/// Allowed on methods only; every flag is a public field that starts false and is set through named
/// arguments in the attribute usage.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Method)]
internal class BackgroundOperationAttribute:System.Attribute{
#region IgnoreReturnType
public bool IgnoreReturnType;
#endregion IgnoreReturnType
#region EventBasedStyle
public bool EventBasedStyle;
#endregion EventBasedStyle
#region OldStyleOnly
public bool OldStyleOnly;
#endregion OldStyleOnly
#region BothStyles
public bool BothStyles;
#endregion BothStyles
#region BackgroundOperationAttribute
public BackgroundOperationAttribute(){
this.IgnoreReturnType=false;
this.EventBasedStyle=false;
this.OldStyleOnly=false;
this.BothStyles=false;
}
#endregion BackgroundOperationAttribute
}
}
#endregion BackgroundOperationAttribute
#region PrefixedLogWriter
namespace Rebex{
/// <summary>
/// Decorator over another ILogWriter that stamps its entries with a fixed object identity and an
/// optional message prefix.
/// </summary>
internal class PrefixedLogWriter:ILogWriter{
#region writer
private readonly ILogWriter writer;
#endregion writer
#region prefix
private readonly string prefix;
#endregion prefix
#region objectType
private readonly System.Type objectType;
#endregion objectType
#region objectId
private readonly int objectId;
#endregion objectId
#region PrefixedLogWriter
/// <summary>
/// objectType and objectId are fixed here and replace whatever the caller passes to Write, so all
/// entries appear to come from this one object.
/// </summary>
public PrefixedLogWriter(ILogWriter writer,System.Type objectType,int objectId,string prefix){
this.objectType=objectType;
this.objectId=objectId;
this.writer=writer;
this.prefix=prefix;
}
#endregion PrefixedLogWriter
#region Level
/// <summary>
/// Level is not stored here; reading or setting it goes straight to the wrapped writer.
/// </summary>
public LogLevel Level{
get{return this.writer.Level;}
set{this.writer.Level=value;}
}
#endregion Level
#region Write
/// <summary>
/// The incoming objectType and objectId are ignored in favour of the stored ones. With prefix "Ctl:
/// " and message "Connected", the wrapped writer receives "Ctl: Connected"; with a null prefix the
/// message passes through unchanged, and with no wrapped writer the entry is dropped.
/// </summary>
public void Write(LogLevel level,System.Type objectType,int objectId,string area,string message){
if(this.writer!=null){
if(this.prefix!=null){
this.writer.Write(level,this.objectType,this.objectId,area,this.prefix+message);
}
else{
this.writer.Write(level,this.objectType,this.objectId,area,message);
}
}
}
#endregion Write
#region Write
/// <summary>
/// Same forwarding for entries carrying binary data; buffer, offset and length are passed on
/// untouched and only the message text gets the prefix.
/// </summary>
public void Write(LogLevel level,System.Type objectType,int objectId,string area,string message,byte[]buffer,int offset,int length){
if(this.writer!=null){
if(this.prefix!=null){
this.writer.Write(level,this.objectType,this.objectId,area,this.prefix+message,buffer,offset,length);
}
else{
this.writer.Write(level,this.objectType,this.objectId,area,message,buffer,offset,length);
}
}
}
#endregion Write
}
}
#endregion PrefixedLogWriter
