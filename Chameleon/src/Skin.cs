/*
 * Declares the abstract contract that a platform binding implements to reach native code: logs,
 * object locks, buffers, streams, records and their fields, shells, sockets and feeds, all
 * addressed by IntPtr handles. It also holds the integer codes and Consts ids that callers pass as
 * parser classes, type codes, field indices and flags. One implementation is kept in the static
 * _extern, and the static helpers reach native code through it. The static constructor installs
 * finalizers on Message and Shell, and FreeFinal cleans up and drops the binding. Value carries a
 * single 64-bit slot that its accessors read as bool, integers, floats or a pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace Chameleon
{
	/// <summary>
	/// Static members run through the single instance in _extern, so ToString needs a binding to be
	/// assigned first.
	/// </summary>
	public abstract class Skin
	{
		//-------------------------------------------------------------------------
		//  Constants
		//-------------------------------------------------------------------------
	    // Error codes
		public const int ERROR_EMPTY = -1;
		/// <summary>
		/// Success is zero, the failure codes are positive, and ERROR_EMPTY is the only negative
		/// one.
		/// </summary>
		public const int ERROR_NONE = 0;
		public const int ERROR_TIMEOUT = 1;
		public const int ERROR_NETWORK_FAIL = 2;
		public const int ERROR_HOST_NOT_FOUND = 3;
		public const int ERROR_HANDSHAKE_FAIL = 4;
		public const int ERROR_BUFFER_OVERFLOW = 5;
		
		// End-of-stream indicator
		public const int END_OF_STREAM = -0x80000000;

		// Buffer flags
		public const int FIXED_BUFFER = 0x40000000;
		/// <summary>
		/// The flag constants use separate bits, so they can be OR'ed into one int and tested on
		/// their own; for example INPUT_FILTER | GZIP_HEADER | CRYPTO_PADDING gives 0x10004040.
		/// </summary>
		public const int INPUT_FILTER = 0x10000000;
		public const int GZIP_HEADER  = 0x00004000;
		public const int ZLIB_HEADER  = 0x00008000;
		public const int CRYPTO_PADDING = 0x40;
		
		// Parser classes
		public const int NO_PARSER = 0;
		/// <summary>
		/// These are the values passed as parserClass to LoadRecord, SaveRecord, CreateRecord and
		/// GetString.
		/// </summary>
		public const int LINE_PARSER = 1;
		public const int URL_PARSER = 2;
		public const int HTTP_PARSER = 3;
		public const int WSFRAME_PARSER = 4;
		public const int JSON_PARSER = 5;
		public const int XML_PARSER = 6;
		public const int YAML_PARSR = 7;
		public const int XDR_PARSER = 8;
		public const int ZARCHIVE_PARSER = 9;
		
		// Special values to 'type' passing to some *__Record() functions,
		// Chameleon specific types are less than -2, C state _types are greater
		// than 0. Other values are defined in the *_Message_* pages.
		public const int INDEX_TYPE = -4;
		/// <summary>
		/// Negative codes describe how a field is addressed, and positive codes are value types
		/// that line up with the Value accessors, e.g. INT32_TYPE with i, DOUBLE_TYPE with d and
		/// POINTER_TYPE with p.
		/// </summary>
		public const int CONST_TYPE = -3;
		public const int NAME_TYPE = -2;
		public const int GENERIC_TYPE = -1;
		public const int EMPTY_TYPE = 0;
		public const int BOOL_TYPE = 1;
		public const int BYTE_TYPE = 2;
		public const int CHAR_TYPE = 3;
		public const int INT16_TYPE = 4;
		public const int INT32_TYPE = 5;
		public const int INT64_TYPE = 6;
		public const int SINGLE_TYPE = 7;
		public const int DOUBLE_TYPE = 8;
		public const int POINTER_TYPE = 9;
		public const int STRING_TYPE = 10;
		public const int BYTES_TYPE = 11;
		public const int RECORD_TYPE = 12;
		/// <summary>
		/// MESSAGE_TYPE has the same value as RECORD_TYPE, so a check against either constant
		/// matches both.
		/// </summary>
		public const int MESSAGE_TYPE = 12;
		public const int SOCKET_TYPE = 13;
		public const int STREAM_TYPE = 14;

		// Special index numbers to 'index' passing to those Skin functions whose
		// names end with *_Message. Any given non-negative index number works with
		// every type of fields. Other values are defined in the *_Message_* pages.
		public const int ADD_FIELD = -6;
		/// <summary>
		/// Each special index is negative, so it can't clash with a real field position, which is
		/// non-negative.
		/// </summary>
		public const int INDEX_FIELD = -5;
		public const int COUNT_FIELD = -4;
		public const int DEFAULT_FIELD = -3;
		public const int ID_FIELD = -2;
		public const int DESCRIPTION_FIELD = -1;

		// Handle identities
		public const int DISPATCHER_HANDLE = 0;
		public const int JAVA_VM_HANDLE = 1;
		public const int CONTEXT_HANDLE = 2;
		public const int FILE_IO_HANDLE = 3;
		public const int FACTORY_HANDLE = 4;

		// Socket classes
		public const int TCP_SOCKET = 0;
		/// <summary>
		/// CreateSocket takes these as an int array, so one call can pass several socket classes.
		/// </summary>
		public const int WEB_SOCKET = 1;
		public const int HTTP_SOCKET = 2;
		public const int JSON_SOCKET = 3;
		public const int XDR_SOCKET = 4;

		// Socket securities		
		public const int NO_SECURITY = 0;
		public const int RELAX_SECURITY = 1;
		public const int RIGID_SECURITY = 8;
		
		// Request classes
		public const int NET_REQUEST = 0;
		public const int HTTP_REQUEST = 1;

		// Resumption flags for http feeds
		public const int RESUME_NONE = -1;
		/// <summary>
		/// RESUME_NONE is the only negative flag, and the others run from 0 to 5.
		/// </summary>
		public const int RESUME_END = 0;
		public const int RESUME_NEXT = 1;
		public const int RESUME_SKIP = 2;
		public const int RESUME_ASYNC = 3;
		public const int RESUME_QUIT = 4;
		public const int RESUME_PAUSE = 5;
		/// <summary>
		/// This one is a mutable static, not a const, so it starts at 0, which equals RESUME_END,
		/// until something assigns it.
		/// </summary>
		public static int RESUME_DEFAULT;

		// Special strings
		public static readonly string USE_CONST = "";
		
		// Predefined constants
		public static readonly Consts __empty__= new Consts(0);

		/// <summary>
		/// Every Consts id in this list is unique, so an id points to exactly one constant; the ids
		/// are grouped into ranges with gaps, e.g. 0 to 43, then 51 to 54.
		/// </summary>
		public static readonly Consts httpScheme= new Consts(1);
		public static readonly Consts httpsScheme= new Consts(2);
		public static readonly Consts wsScheme= new Consts(3);
		public static readonly Consts wssScheme= new Consts(4);
		public static readonly Consts fileScheme= new Consts(5);
		public static readonly Consts jarfileScheme= new Consts(6);

		public static readonly Consts OsType= new Consts(7);
		public static readonly Consts OsVersion= new Consts(8);
		public static readonly Consts RandomUuid= new Consts(9);
		public static readonly Consts PermanentUuid= new Consts(10);
		public static readonly Consts DeviceId= new Consts(11);
		public static readonly Consts DeviceModel= new Consts(12);
		public static readonly Consts NetworkStatus= new Consts(13);
		public static readonly Consts Offline= new Consts(14);
		public static readonly Consts Carrier= new Consts(15);
		public static readonly Consts Other= new Consts(16);
		public static readonly Consts Wired= new Consts(17);
		public static readonly Consts Wifi= new Consts(18);
		public static readonly Consts NetworkIp= new Consts(19);
		public static readonly Consts Language= new Consts(20);
		public static readonly Consts Locale= new Consts(21);
		public static readonly Consts Country= new Consts(22);
		public static readonly Consts MobileCarrier= new Consts(23);
		public static readonly Consts MobileCountry= new Consts(24);
		public static readonly Consts TimeZone= new Consts(25);
		public static readonly Consts ResourceDir= new Consts(26);
		public static readonly Consts CacheDir= new Consts(27);
		public static readonly Consts Preferences= new Consts(28);
		public static readonly Consts Globals= new Consts(29);
		public static readonly Consts ExecArgs= new Consts(30);
		public static readonly Consts BundleId= new Consts(31);
		public static readonly Consts BundleVersion= new Consts(32);
		public static readonly Consts Files= new Consts(33);
		public static readonly Consts FilesWithDates= new Consts(34);
		public static readonly Consts assetsPath= new Consts(35);
		public static readonly Consts preferencesPath= new Consts(36);
		public static readonly Consts protocolsPath= new Consts(37);
		public static readonly Consts Path= new Consts(38);
		public static readonly Consts Size= new Consts(39);
		public static readonly Consts Date= new Consts(40);
		public static readonly Consts ThreadId= new Consts(41);

		public static readonly Consts XmlRecord= new Consts(42);
		public static readonly Consts HttpBody= new Consts(43);
		
		public static readonly Consts CRC32= new Consts(51);
		public static readonly Consts MD5= new Consts(52);
		public static readonly Consts SHA1= new Consts(53);
		public static readonly Consts SHA256= new Consts(54);
		
		public static readonly Consts DES= new Consts(61);
		public static readonly Consts TripleDES= new Consts(62);
		public static readonly Consts Blowfish= new Consts(63);
		public static readonly Consts AES= new Consts(64);
		public static readonly Consts PKCS7= new Consts(65);
		
		public static readonly Consts SocketStatus= new Consts(71);
		public static readonly Consts ConnectTimeout= new Consts(72);
		public static readonly Consts HeartbeatInterval= new Consts(73);

		public static readonly Consts BinaryBuffer= new Consts(74);
		public static readonly Consts FileBuffer= new Consts(75);
		public static readonly Consts HandshakeKeys= new Consts(76);
		public static readonly Consts HandshakeRes= new Consts(77);
		
		public static readonly Consts OpMode= new Consts(78);
		public static readonly Consts KeyForId= new Consts(79);
		public static readonly Consts ContentsLength= new Consts(80);
		public static readonly Consts ContentsRemain= new Consts(81);
		public static readonly Consts RequestTimeout= new Consts(82);
		public static readonly Consts RequestOverlapping= new Consts(83);
		public static readonly Consts RetryMax= new Consts(84);

		//-------------------------------------------------------------------------
		//  Properties
		//-------------------------------------------------------------------------
		// Type representing C state values
		[StructLayout(LayoutKind.Sequential)]
		public struct Value {
			/// <summary>
			/// All accessors read this one 64-bit slot, so a Value holds one thing at a time, and
			/// the sequential layout keeps that slot as its whole native form.
			/// </summary>
			public long _value;

			/// <summary>
			/// Any nonzero bit pattern reads as true, and the return value is marshalled as a
			/// single byte.
			/// </summary>
			public bool z {
				[return: MarshalAs(UnmanagedType.U1)]
				get { return _value != 0; } }

			/// <summary>
			/// Keeps only the low 8 bits, e.g. a slot of 0x1FF reads as 255.
			/// </summary>
			public byte b { get { return (byte)_value; } }

			/// <summary>
			/// Keeps the low 16 bits as signed, e.g. 0x18000 reads as -32768.
			/// </summary>
			public short s { get { return (short)_value; } }

			/// <summary>
			/// The setter sign-extends, so setting -1 fills the slot with -1L, and the getter
			/// truncates it back to 32 bits.
			/// </summary>
			public int i {
				set { _value = value; }
				get { return (int)_value; } }

			public long l { get { return  _value; } }

			/// <summary>
			/// Reinterprets the low 32 bits as an IEEE single without converting the number, e.g. a
			/// slot of 0x3F800000 reads as 1.0f.
			/// </summary>
			public float f { get { return BitConverter.ToSingle(
						BitConverter.GetBytes((int)_value), 0); } }

			/// <summary>
			/// Reinterprets all 64 bits as an IEEE double, e.g. 0x3FF0000000000000 reads as 1.0.
			/// </summary>
			public double d { get { return BitConverter.ToDouble(
						BitConverter.GetBytes(_value), 0); } }

			/// <summary>
			/// Pointers go through a long in both directions; on a 32-bit process the cast back to
			/// IntPtr throws OverflowException if the stored value doesn't fit.
			/// </summary>
			public IntPtr p {
				set { _value = (long)value; }
				get { return (IntPtr)_value; } }

			/// <summary>
			/// Compares raw bits only, so doubles +0.0 and -0.0 are unequal, while two NaNs with
			/// the same bits are equal.
			/// </summary>
			public static bool operator ==(Value left, Value right) {
				return left._value == right._value;
			}

			[return: MarshalAs(UnmanagedType.U1)]
			public static bool operator !=(Value left, Value right) {
				return left._value != right._value;
			}

			/// <summary>
			/// Returns false for null or any non-Value object, and otherwise uses the same bit
			/// comparison as ==.
			/// </summary>
			public override bool Equals(object obj) {
				return obj is Value && ((Value)obj)._value == _value;
			}

			/// <summary>
			/// Hashes the same slot that Equals compares, so equal Values get equal hashes.
			/// </summary>
			public override int GetHashCode() {
				return _value.GetHashCode();
			}
		}

		// Interface for management of native buffer
		public interface IBuffer : IDisposable {
			/// <summary>
			/// CreateBuffer and DeleteBuffer create and release these buffers, and ReadStream and
			/// WriteStream take one to read into or write from.
			/// </summary>
			int Offset { set; get; }
			int Length { set; get; }
			int Flags { set; get; }
			byte[] Bytes { set; get; }
		}
		
		/// <summary>
		/// A default Value has a zero slot, so z reads false and p reads a null pointer; the field
		/// isn't readonly, so it can be overwritten.
		/// </summary>
		public static Skin.Value EMPTY = new Skin.Value();
		/// <summary>
		/// A zero pointer, equal to IntPtr.Zero; it is mutable, not readonly.
		/// </summary>
		public static IntPtr NIL = new IntPtr(0);
		/// <summary>
		/// An all-bits-set pointer, kept apart from NIL so it can mean the default dispatcher and
		/// not "no object".
		/// </summary>
		public static readonly IntPtr DEFAULT_DISPATCHER = (IntPtr)(-1);

		// Interface for manual clean-up of Java'SE objects
		public interface IFinalizer {
			/// <summary>
			/// Alloc takes a disposable object and returns an object that Free later takes back;
			/// Clean takes no argument.
			/// </summary>
			object Alloc(object disposable);
			[return: MarshalAs(UnmanagedType.U1)]
			bool Free(object alloc);
			void Clean();
		}

		// Each platform of target must define extern reference to native binding
		public static Skin _extern = null;

		/// <summary>
		/// The runtime runs this once, before any static member of Skin is first used or any
		/// derived instance is created, so both finalizers are set up before the binding is called.
		/// </summary>
		static Skin()
		{
			// Message and Shell each get their own FinalCleaner instance, so cleaning one doesn't
			// clean the other.
			Chameleon.Calls.Message._finalizer = new FinalCleaner();
			Chameleon.Extra.Shell._finalizer = new FinalCleaner();
		}

		//-------------------------------------------------------------------------
		//  Public functions
		//-------------------------------------------------------------------------
		// The way of allocation of these resources depends on the platform
		public abstract void MapConstants(int[] indices, string[] constants);
		
		public abstract string DumpLog();

		public abstract int ArchiveLog(string log, IntPtr @object);

		public abstract int EqualObject(IntPtr @object, IntPtr[] others);

		public abstract void SwapObject(IntPtr @object, IntPtr other);
		
		public abstract int TimeObject(IntPtr @object, int slot, int elapsed);
		
		public abstract int LockObject(IntPtr @object, int slot,
				[MarshalAs(UnmanagedType.U1)]
				bool release);
		
		public abstract IBuffer CreateBuffer(int offset, int length,
				int flags, byte[] bytes);
				
		public abstract void DeleteBuffer(IBuffer buffer);
				
		public abstract int ReadStream(IntPtr stream, IBuffer buffer);
		
		public abstract int WriteStream(IntPtr stream, IBuffer buffer);
		
		public abstract int CopyStream(IntPtr source, IntPtr destination,
				[MarshalAs(UnmanagedType.U1)]
				bool full);

		public abstract int LoadRecord(IntPtr record, IntPtr stream,
				int parserClass);

		public abstract int SaveRecord(IntPtr record, IntPtr stream,
				int parserClass);

		public abstract int ClearAllFiles(string path);

		public abstract IntPtr CreateRecord(string source, int parserClass);

		/// <summary>
		/// The source Value is passed by ref, so the binding reads it in place, and type says which
		/// accessor its slot matches.
		/// </summary>
		public abstract IntPtr CreateRecord(int type, ref Value source, int parserClass);

		public abstract void DeleteRecord(IntPtr record);

		public abstract void SwapRecord(IntPtr record, IntPtr other);

		/// <summary>
		/// Results come back through the ref type and value, so a caller sets type first and reads
		/// both after the call.
		/// </summary>
		public abstract void GetField(IntPtr record, string name, int index,
				ref int type, ref Value value);

		public abstract string GetString(IntPtr record, string name, int index,
				int type, int parserClass);

		/// <summary>
		/// Index is passed by ref, so the binding can write back the index it used, for example
		/// after a special negative index.
		/// </summary>
		public abstract void SetField(IntPtr record, string name, ref int index,
				int type, ref Value value);

		public abstract void SetString(IntPtr record, string name, ref int index,
				string value);

		/// <summary>
		/// Count is passed by ref, so the binding can report how many values it wrote into values.
		/// </summary>
		public abstract void GetFields(IntPtr record, string name, int index,
				int type, Object values, ref int count);
		
		public abstract void SetFields(IntPtr record, string name, int index,
				int type, Object values, int count);

		public abstract void MoveField(IntPtr record, string name, ref int index,
				IntPtr target,
				[MarshalAs(UnmanagedType.U1)]
				bool adding);

		public abstract void MoveAllFields(IntPtr record, IntPtr target,
				string[] names, Consts[] aliases);

		public abstract void CollectEnvironment(IntPtr record, Consts[] factors,
				string[] keys);
				
		public abstract void OverrideEnvironment(IntPtr record, Consts factor,
				string key);
				
		public abstract int LoadShell(IntPtr record, int[] pointers, ref int flags);

		public abstract int ClearShell(IntPtr record, int pointer, int flags);
		
		public abstract int InvokeShell(IntPtr record, int[] pointers, ref int flags);
		
		public abstract IntPtr CreateSocket(IntPtr socket, int[] socketClasses);

		public abstract void DeleteSocket(IntPtr socket);

		public abstract int ConnectSocket(IntPtr socket, IntPtr options);

		public abstract int CloseSocket(IntPtr socket);

		public abstract int SendSocket(IntPtr socket, IntPtr record);
		
		public abstract int ReceiveSocket(IntPtr socket, IntPtr record);
		
		public abstract int KeepAlive(IntPtr socket, IntPtr heartbeat);

		/// <summary>
		/// Func1&lt;int, IntPtr&gt;.Del is a delegate that takes an IntPtr and returns an int.
		/// </summary>
		public abstract int RegisterFeed(int feedClass, Func1<int, IntPtr>.Del updater);

		public abstract IntPtr CreateFeed(int feedClass, IntPtr feed, IntPtr message,
				IntPtr socket);

		public abstract void DeleteFeed(IntPtr feed);

		public abstract void CopyFeedMessage(IntPtr feed, ref IntPtr message,
				ref IntPtr socket);

		public abstract void ReplyFeed(IntPtr feed, IntPtr reply);

		public abstract int StartFeed(IntPtr feed, IntPtr reply);

		public abstract int WatchReply(IntPtr feed, Func1<int, IntPtr>.Del watcher);

		public abstract int ResumeFeed(IntPtr feed, Func1<int, IntPtr>.Del updater);

		/// <summary>
		/// Both arrays are passed by ref, so the binding can replace them with arrays of its own
		/// size.
		/// </summary>
		public abstract int UpdateAllFeeds(int tid, ref IntPtr[] updates,
				ref IntPtr[] contexts);

		public abstract int UpdateAllFeeds(int tid);

		public abstract void ClearAllFeeds();

		//-------------------------------------------------------------------------
		//  Static functions
		//-------------------------------------------------------------------------
		public static void FreeFinal()
		{
			// Returns at once if no binding is set, so a second call does nothing.
			if (Skin._extern == null)
				return;
			// Cleans the Message finalizer while the binding is still assigned.
			if (Chameleon.Calls.Message._finalizer != null) {
				Chameleon.Calls.Message._finalizer.Clean();
			}
			// Once this is null, ToString and anything else that goes through _extern throws
			// NullReferenceException until a new binding is assigned.
			Skin._extern = null;
		}

		// Convert a builtin mapped constant into a string
		unsafe public static string ToString(int cid) {
			// The binding receives this type by ref and on return holds the string's length as
			// -length-1, which the last line decodes.
			int typeId = STRING_TYPE;
			Skin.Value value = new Skin.Value();
			IntPtr record = Skin.NIL;

			// A NIL record with USE_CONST as the name makes cid act as a mapped constant id, not a
			// field position.
			Skin._extern.GetField(record, USE_CONST, cid, ref typeId, ref value);
			// Turns the returned type back into a byte count, e.g. a typeId of -6 reads 5 ANSI
			// bytes from the pointer in value.p.
			return Marshal.PtrToStringAnsi(value.p, -typeId - 1);
		}
	}
	
	/// <summary>
	/// Groups a generic delegate type under one name, so Func1&lt;int, IntPtr&gt;.Del means a
	/// delegate from IntPtr to int.
	/// </summary>
	public class Func1<_Ret, _Arg>
	{
		public delegate _Ret Del(_Arg arg);
		
		private Redirect _redirect;
	}
	
	/// <summary>
	/// Takes all arguments packed in one object array and returns a single object.
	/// </summary>
	public delegate object Redirect(object[] args); // Forward redirect
}
