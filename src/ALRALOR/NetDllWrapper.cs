/*
 * Declares the native entry points of the u2netsdk library as static P/Invoke methods, with no
 * managed logic between caller and native code. The calls fall into groups: SDK lifecycle, named
 * task loops, HTTP, WebSocket, UDP socket, stat report tasks and the receive queue. Most calls
 * take a task loop name string as their first argument. Results come back in three ways:
 * caller-allocated byte arrays with a capacity argument, out parameters, or plain return values.
 * The types of the HTTP receive getters (bool, long, byte buffers, string guid) line up with the
 * fields of HttpResponse.
 */
using System.Runtime.InteropServices;

namespace ALRALOR
{
	/// <summary>
	/// 调用SDK的DLL 接口
	/// </summary>
	public class NetDllWrapper
	{
        /// <summary>
        /// Library name without prefix or extension; the runtime probes the platform's usual forms,
        /// such as u2netsdk.dll or libu2netsdk.so, when the first call resolves it.
        /// </summary>
        private const string dllFileName = "u2netsdk";
        
        /// <summary>
        /// Every import uses Cdecl, which must match how the native exports are built; on 32-bit
        /// x86 a mismatch unbalances the stack. Strings go out with the default DllImport char set
        /// as null-terminated native strings.
        /// </summary>
        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_init( string packageName, string gameName );
		
		/// <summary>
		/// u2_destroy, u2_pause and u2_resume take no arguments, so nothing here ties them to one
		/// task loop; per-loop pause and resume have their own entry points further down.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_destroy();
		
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_pause();
		
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_resume();
		
		// -------------------------------- Tasks ---------------------------------

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_createTaskLoop( string type, string taskLoopName );

		/// <summary>
		/// The loop-name string passed here and to the loop calls below is the only handle the
		/// managed side holds for a loop; nothing on the C# side records which loops exist.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_runTaskLoop( string taskLoopName );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_quitTaskLoop( string taskLoopName );
		
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_destroyTaskLoop( string taskLoopName );
		
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_pauseTaskLoop( string taskLoopName );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_resumeTaskLoop( string taskLoopName );
		
		/// <summary>
		/// queueSize is marshaled as a pointer to a caller-owned int that the native code fills, so
		/// the count arrives there, separate from the int return value.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_getTaskLoopQueueSize( string taskLoopName, out int queueSize);

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_clearTaskLoopQueue( string taskLoopName );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_clearRecvTasks( string taskLoopName );
		
		/// <summary>
		/// bool returns and parameters use default P/Invoke marshaling: a 4-byte integer where any
		/// nonzero value reads as true.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern bool u2_isTaskLoopActive( string taskLoopName );
		
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setStopThreadOnPause( string taskLoopName, bool value );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setRunThreadOnResume( string taskLoopName, bool value );

		/// <summary>
		/// Takes no loop name, unlike the per-loop pause switches above.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setPauseAliveTime( int pauseAliveTime );

        //-----------------------------------------------------------------------------

		[DllImport( dllFileName, CallingConvention = CallingConvention.Cdecl )]
		public static extern int u2_addHttpHeader( string taskLoopName, int httpType, string header, string value );

		/// <summary>
		/// Headers are added per loop name and httpType, the same int the post calls take; clearing
		/// receives only that pair, so it cannot target a single header name.
		/// </summary>
		[DllImport( dllFileName, CallingConvention = CallingConvention.Cdecl )]
		public static extern int u2_clearHttpHeader( string taskLoopName, int httpType );

		[DllImport( dllFileName, CallingConvention = CallingConvention.Cdecl )]
		public static extern int u2_setHttpTimeout( string taskLoopName, int timeout4Connect, int timeout4Read );

        /// <summary>
        /// The body goes as a string, so it is converted to the narrow native encoding and the
        /// native side sees it end at the first null character; binary bodies use the _Array form.
        /// outbuffer is a caller-allocated array pinned during the call, and len tells the native
        /// side how many bytes it may write.
        /// </summary>
        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_postHttpTask( string taskLoopName, int httpType, string url, string content, byte[] outbuffer, int len );

        /// <summary>
        /// Byte-array form for bodies that are not text; contentLen must not exceed content.Length,
        /// and len must not exceed outbuffer.Length.
        /// </summary>
        [DllImport( dllFileName, CallingConvention = CallingConvention.Cdecl )]
		public static extern int u2_postHttpTask_Array( string taskLoopName, int httpType, string url, byte[] content, int contentLen, byte[] outbuffer, int len );


		/// <summary>
		/// Takes exactly the parameters of u2_postHttpTask; only the native entry point differs,
		/// and the _Array variant below mirrors u2_postHttpTask_Array the same way.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_postImmediateHttpTask( string taskLoopName, int httpType, string url, string content, byte[] outbuffer, int len );


		[DllImport( dllFileName, CallingConvention = CallingConvention.Cdecl )]
		public static extern int u2_postImmediateHttpTask_Array( string taskLoopName, int httpType, string url, byte[] content, int contentLen, byte[] outbuffer, int len );


		/// <summary>
		/// Unlike the per-field getters that follow, this call takes no task guid, only the loop
		/// name and an output buffer of len bytes.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_frontHttpRecvTask( string taskLoopName, byte[] outbuffer, int len );

		/// <summary>
		/// The HTTP getters take the task guid as a managed string, whereas the WebSocket, socket
		/// and stat getters take it as a byte array, so guid handling differs between the two
		/// families.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern bool u2_frontHttpRecvTask_success( string taskLoopName, string taskGuid );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern long u2_frontHttpRecvTask_resultCode( string taskLoopName, string taskGuid );

		/// <summary>
		/// Error text and content come back as raw bytes in caller buffers, so turning the error
		/// into a string such as HttpResponse.szErrorStr needs an explicit decode on the managed
		/// side.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_frontHttpRecvTask_error( string taskLoopName, string taskGuid, byte[] outbuffer, int len );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_frontHttpRecvTask_content( string taskLoopName, string taskGuid, byte[] outbuffer, int len);
        
        //-----------------------------------------------------------------------------

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setWebSocketHeartBeat( string taskLoopName, int period );

		/// <summary>
		/// Heartbeat data goes as a string, so it cannot carry bytes that narrow string marshaling
		/// would alter, nor a null before its end.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setWebSocketHeartBeatData( string taskLoopName, string data );
		
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setWebSocketTimeout( string taskLoopName, int connectTimeout, int respTimeout );
		
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setWebSocketThreshold( string taskLoopName, int rise, int drop, int max );
		
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setWebSocketUrl( string taskLoopName, string url );

		/// <summary>
		/// The string form marshals content as a narrow native string with isBinary passed
		/// alongside; u2_postWebSocketTask_Array sends len bytes from buffer instead, which suits
		/// payloads with nulls or non-text bytes.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_postWebSocketTask( string taskLoopName, string content, bool isBinary );

		[DllImport( dllFileName, CallingConvention = CallingConvention.Cdecl )]
		public static extern int u2_postWebSocketTask_Array( string taskLoopName, byte[] buffer, int len, bool isBinary );


        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_frontWebSocketRecvTask( string taskLoopName, byte[] outbuffer, int len );

        /// <summary>
        /// taskGuid is a byte array here, so the caller supplies the guid in the byte form the
        /// native side expects, not as a C# string.
        /// </summary>
        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_frontWebSocketRecvTask_type( string taskLoopName, byte[] taskGuid, byte[] outbuffer, int len );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_frontWebSocketRecvTask_content( string taskLoopName, byte[] taskGuid, byte[] outbuffer, int len );

		/// <summary>
		/// recvTime is returned as a 64-bit long, read directly from the return value with no
		/// buffer.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern long u2_frontWebSocketRecvTask_recvTime( string taskLoopName, byte[] taskGuid );

		
		//-----------------------------------------------------------------------------
		
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setUdpHeartBeat( string taskLoopName, int period );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setUdpHeartBeatData( string taskLoopName, string data );
		
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setUdpTimeout( string taskLoopName, int respTimeout );
		
		/// <summary>
		/// The UDP target is given per loop as an address string plus a separate int port.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setUdpAddress( string taskLoopName, string url, int port );
		
		/// <summary>
		/// Unlike WebSocket, the socket post has only a byte-array form, taking len bytes from
		/// buffer together with an isBinary flag.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_postSocketTask( string taskLoopName, byte[] buffer, int len, bool isBinary );
        
        [DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_frontSocketRecvTask( string taskLoopName, byte[] outbuffer, int len );

		/// <summary>
		/// The socket receive getters repeat the WebSocket getters' shape: loop name, guid bytes,
		/// then an output buffer and its capacity.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_frontSocketRecvTask_type( string taskLoopName, byte[] taskGuid, byte[] outbuffer, int len );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_frontSocketRecvTask_content( string taskLoopName, byte[] taskGuid, byte[] outbuffer, int len );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern long u2_frontSocketRecvTask_recvTime( string taskLoopName, byte[] taskGuid );
		
		// 上报Task

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_frontStatRecvTask( byte[] outbuffer, int len );

		/// <summary>
		/// The stat calls take no loop name, only guid bytes and caller buffers; u2_setReport and
		/// u2_isReport likewise take none.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_frontStatRecvTask_table( byte[] taskGuid, byte[] outbuffer, int len );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_frontStatRecvTask_content( byte[] taskGuid, byte[] outbuffer, int len );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_setReport( bool report );

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern bool u2_isReport();


		// -------------------------------- Receive Tasks ---------------------------------

		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_popRecvTask( string taskLoopName );

		/// <summary>
		/// u2_popRecvTask and u2_getRecvTaskCount return ints directly with no buffer; the count
		/// comes back as the return value rather than through an out parameter as in
		/// u2_getTaskLoopQueueSize.
		/// </summary>
		[DllImport(dllFileName, CallingConvention = CallingConvention.Cdecl)]
		public static extern int u2_getRecvTaskCount( string taskLoopName );
	}
}
