/*
 * Wraps OpenGL buffers, framebuffers, programs, renderbuffers, shaders and textures in classes
 * that each generate or create their GL object in the constructor and keep its integer name. Most
 * of them also record the target of their last Bind, and later calls such as uploads, attachments
 * and storage pass that target to GL, so Bind must come first. The explicit int conversions expose
 * the raw names, which is how one wrapper is handed to another, for example a Texture to
 * Framebuffer.Texture2D_. Delete frees the GL object at once and suppresses the finalizer;
 * otherwise the finalizer only enqueues the deletion on DeletionQueue, whose ProcessAll runs it on
 * whichever thread calls it, and that thread needs the GL context current. Calls to the
 * Conditional("DEBUG") checks are removed from builds without the DEBUG symbol.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using OpenTK;
using OOTK.Exceptions;
using OpenTK.Graphics.OpenGL;

namespace OOTK {
	/// <summary>
	/// Owns one GL buffer object; BufferData uploads to the target recorded by the most recent
	/// Bind, so Bind must be called before it.
	/// </summary>
	public class Buffer {
		readonly string _name;
		/// <summary>
		/// Stays -1 until Generate fills it from GenBuffers.
		/// </summary>
		int _bufferId = -1;
		/// <summary>
		/// The cast -1 marks a buffer that was never bound; EnsureBound tests for it.
		/// </summary>
		BufferTarget _target = (BufferTarget)(-1);

		public Buffer(string name) {
			_name = name;
			// GL calls start in the constructor, so a GL context must be current on the
			// constructing thread.
			Generate();
		}

		private void Generate() {
			GL.GenBuffers(1, out _bufferId);
			Trace.TraceCreateBuffer(_name);
		}

		public void Bind(BufferTarget target) {
			GL.BindBuffer(target, _bufferId);
			_target = target;
		}

		public void BufferData<T>(T[] data, BufferUsageHint usage)
			where T : struct {
			// The size in bytes is the marshalled size of T times the element count, e.g. 100
			// elements of a 12-byte struct give 1200. A null array throws NullReferenceException
			// at data.Length before GL is called.
			GL.BufferData(_target, new IntPtr(Marshal.SizeOf(typeof(T)) * data.Length), data, usage);
			Trace.TraceUpdateBuffer(_name);
		}

		[Conditional("DEBUG")]
		private void EnsureBound() {
			if (_target == (BufferTarget)(-1))
				throw new Exception("Buffer not bound!");
			GetPName validate;
			switch (_target) {
				case BufferTarget.ArrayBuffer:
					validate = GetPName.ArrayBufferBinding;
					break;
				case BufferTarget.CopyReadBuffer:
					throw new NotImplementedException("?");
				case BufferTarget.CopyWriteBuffer:
					throw new NotImplementedException("?");
				case BufferTarget.ElementArrayBuffer:
					validate = GetPName.ElementArrayBufferBinding;
					break;
				case BufferTarget.PixelPackBuffer:
					validate = GetPName.PixelPackBufferBinding;
					break;
				case BufferTarget.PixelUnpackBuffer:
					validate = GetPName.PixelUnpackBufferBinding;
					break;
				case BufferTarget.TextureBuffer:
					throw new NotImplementedException("?");
				case BufferTarget.TransformFeedbackBuffer:
					throw new NotImplementedException("?");
				case BufferTarget.UniformBuffer:
					throw new NotImplementedException("?");
				default:
					throw new Exception("Unknown buffer target!");
			}
			int bound;
			// The binding query returns the name of the buffer bound to that target, or 0 when
			// none is bound.
			GL.GetInteger(validate, out bound);
			if (bound != _bufferId)
				throw new Exception("Buffer not bound!");
		}

		[Conditional("DEBUG")]
		void ValidateId() {
			if (!GL.IsBuffer(_bufferId))
				throw new Exception("Buffer not valid!");
		}

		public static explicit operator int(Buffer buffer) {
			return buffer._bufferId;
		}

		public void Delete() {
			// _bufferId keeps its old value after deletion, so the int conversion still returns
			// the deleted name.
			GL.DeleteBuffers(1, ref _bufferId);
			Trace.TraceDeleteBuffer(_name);
			// Stops the finalizer from enqueuing a second deletion of the same name.
			GC.SuppressFinalize(this);
		}

		~Buffer() {
			// The lambda captures this, so the fields it reads stay reachable until DeletionQueue
			// runs the action.
			DeletionQueue.Enqueue(()=>{
				GL.DeleteBuffers(1, ref _bufferId);
				Trace.TraceDeleteBuffer(_name);
			});
		}
	}

	/// <summary>
	/// Thread-safe FIFO of deferred GL cleanups: finalizers add to it from the finalizer thread,
	/// and the thread that owns the GL context drains it.
	/// </summary>
	public static class DeletionQueue {
		static ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();

		public static void Enqueue(Action action) {
			_queue.Enqueue(action);
		}

		public static void ProcessAll() {
			Action action;
			// Runs actions until the queue is empty, including ones enqueued while draining. An
			// action that throws ends the loop, and the actions still queued wait for the next
			// call.
			while (_queue.TryDequeue(out action)) {
				action();
			}
		}
	}

	/// <summary>
	/// Owns one GL framebuffer object; status checks and attachments all use the target from the
	/// last Bind or Bind_.
	/// </summary>
	public class Framebuffer {
		readonly string _name;

		public FramebufferErrorCode FramebufferStatus {
			// Queried from GL on every read, so it reflects whatever framebuffer is bound to the
			// recorded target at that moment.
			get { return GL.CheckFramebufferStatus(_target); }
		}

		public void Texture2D_(Texture texture, FramebufferAttachment attachment) {
			// Passes texture.Level, which only the IntPtr TexImage2D overload sets and which is 0
			// until then.
			GL.FramebufferTexture2D(_target, attachment, texture.Target, (int)texture, texture.Level);
		}

		public void Renderbuffer(FramebufferAttachment attachment, Renderbuffer renderbuffer) {
			GL.FramebufferRenderbuffer(_target, attachment, RenderbufferTarget.Renderbuffer, (int)renderbuffer);
		}

		int _framebufferId = -1;
		FramebufferTarget _target = (FramebufferTarget)(-1);

		public Framebuffer(string name) {
			_name = name;
			Generate();
		}

		private void Generate() {
			GL.GenFramebuffers(1, out _framebufferId);
			Trace.TraceCreateFramebuffer(_name);
		}

		public void Bind(FramebufferTarget target) {
			GL.BindFramebuffer(target, _framebufferId);
			_target = target;
		}

		/// <summary>
		/// Returned by Bind_ so that a using block unbinds the framebuffer on exit. A
		/// default-constructed handle has no Framebuffer, and disposing it throws
		/// NullReferenceException.
		/// </summary>
		public struct BindHandle : IDisposable {
			internal Framebuffer Framebuffer { get; set; }
			public void Dispose() {
				Framebuffer.Release();
			}
		}

		public BindHandle Bind_(FramebufferTarget target) {
			Bind(target);
			return new BindHandle {Framebuffer = this};
		}

		public void Release() {
			// Binding 0 restores the default framebuffer on the last target; _target is kept, so
			// later status queries still use that target.
			GL.BindFramebuffer(_target, 0);
		}

		[Conditional("DEBUG")]
		private void EnsureBound() {
			if (_target == (FramebufferTarget)(-1))
				throw new Exception("Framebuffer not bound!");
			GetPName validate;
			// Maps the recorded target to the GetPName query that reports its current binding.
			switch (_target) {
				case FramebufferTarget.Framebuffer:
					validate = GetPName.FramebufferBinding;
					break;
				case FramebufferTarget.DrawFramebuffer:
					validate = GetPName.FramebufferBinding;
					break;
				case FramebufferTarget.ReadFramebuffer:
					validate = GetPName.ReadFramebufferBinding;
					break;
				default:
					throw new Exception("Unknown framebuffer target!");
			}
			int bound;
			GL.GetInteger(validate, out bound);
			if (bound != _framebufferId)
				throw new Exception("Framebuffer not bound!");
		}

		[Conditional("DEBUG")]
		void ValidateId() {
			if (!GL.IsFramebuffer(_framebufferId))
				throw new Exception("Framebuffer not valid!");
		}

		public static explicit operator int(Framebuffer framebuffer) {
			return framebuffer._framebufferId;
		}

		public void Delete() {
			GL.DeleteFramebuffers(1, ref _framebufferId);
			Trace.TraceDeleteFramebuffer(_name);
			// Stops the finalizer from enqueuing a second deletion.
			GC.SuppressFinalize(this);
		}

		~Framebuffer() {
			DeletionQueue.Enqueue(()=>{
				GL.DeleteFramebuffers(1, ref _framebufferId);
				Trace.TraceDeleteFramebuffer(_name);
			});
		}
	}

	/// <summary>
	/// Links the given shaders into a GL program, then reads the active uniforms and caches each
	/// name's location so the SetUniform overloads can look locations up by name.
	/// </summary>
	public class Program {
		private string _name;
		private Uniform[] _uniforms;
		private Dictionary<string, int> _uniformNamesToLocations;

		/// <summary>
		/// Returns a new array on each call, so callers cannot replace entries in the cached list;
		/// the Uniform objects themselves are shared and have private setters.
		/// </summary>
		public Uniform[] Uniforms {
			get {
				var copy = new Uniform[_uniforms.Length];
				Array.Copy(_uniforms, copy, copy.Length);
				return copy;
			}
		}

		/// <summary>
		/// Describes one active uniform as reported by GetActiveUniform; Size is the element count,
		/// 1 for a non-array uniform.
		/// </summary>
		public class Uniform {
			public string Name { get; private set; }
			public ActiveUniformType Type { get; private set; }
			public int Size { get; private set; }

			public Uniform(string name, ActiveUniformType type, int size) {
				Name = name;
				Type = type;
				Size = size;
			}
		}

		int _programId = -1;
		public Program(string name, params Shader[] shaders) {
			_name = name;
			// Link must come first because active-uniform queries only make sense on a linked
			// program.
			Link(shaders);
			ReadUniforms();
		}

		private void Link(Shader[] shaders) {
			_programId = GL.CreateProgram();

			foreach (Shader shader in shaders) {
				GL.AttachShader(_programId, shader.ShaderId);
			}

			GL.LinkProgram(_programId);

			int result;
			GL.GetProgram(_programId, ProgramParameter.LinkStatus, out result);
			// Link status 1 means success; any other value throws ProgramException carrying the
			// info log, and ReadUniforms is then never reached.
			if (result != 1)
				throw new ProgramException(_name, shaders, GL.GetProgramInfoLog(_programId), _programId, this);

			// Reached only after a successful link.
			Trace.TraceCreateProgram(_name);
		}

		public string InfoLog {
			get { return GL.GetProgramInfoLog(_programId); }
		}

		private void ReadUniforms() {
			int uniformCount;
			GL.GetProgram(_programId, ProgramParameter.ActiveUniforms, out uniformCount);
			_uniforms = new Uniform[uniformCount];

			int maxNameLength;
			// The maximum length includes the null terminator, so a StringBuilder of that capacity
			// holds any active name.
			GL.GetProgram(_programId, ProgramParameter.ActiveUniformMaxLength, out maxNameLength);

			for (int i = 0; i < uniformCount; i++) {
				int length, size;
				ActiveUniformType type;
				var name = new StringBuilder(maxNameLength);

				GL.GetActiveUniform(_programId, i, maxNameLength, out length, out size, out type, name);
				_uniforms[i] = new Uniform(name.ToString(), type, size);
			}

			// Keys are the names exactly as GL reports them. ToDictionary calls GetUniformLocation
			// once per uniform, and a duplicate name would make it throw.
			_uniformNamesToLocations = _uniforms
				.ToDictionary(x => x.Name, x => GL.GetUniformLocation(_programId, x.Name));
		}

		/// <summary>
		/// The SetUniform overloads act on the program in use, so Use must be called before setting
		/// this program's uniforms.
		/// </summary>
		public void Use() {
			GL.UseProgram(_programId);
		}

		[Conditional("DEBUG")]
		private void EnsureUse() {
			int activeProgramId;
			GL.GetInteger(GetPName.CurrentProgram, out activeProgramId);
			if (activeProgramId != _programId)
				throw new Exception("Program not active!");
		}

		public int GetAttribLocation(string attributeName) {
			return GL.GetAttribLocation(_programId, attributeName);
		}

		/// <summary>
		/// A name that is not an active uniform throws KeyNotFoundException before any GL call.
		/// </summary>
		public void SetUniform(string name, int value) {
			GL.Uniform1(_uniformNamesToLocations[name], value);
		}

		public void SetUniform(string name, float value) {
			GL.Uniform1(_uniformNamesToLocations[name], value);
		}

		public void SetUniform(string name, Texture texture) {
			// Samplers take a unit index rather than an enum value: a texture on Texture3 gives
			// Texture3 minus Texture0, which is 3. The texture needs a unit from MakeActive first,
			// since an unassigned one holds the -1 sentinel.
			GL.Uniform1(_uniformNamesToLocations[name], (int)texture.TextureUnit - (int)TextureUnit.Texture0);
		}

		public void SetUniform(string name, ref Vector2 value) {
			GL.Uniform2(_uniformNamesToLocations[name], ref value);
		}

		public void SetUniform(string name, ref Vector3 value) {
			GL.Uniform3(_uniformNamesToLocations[name], ref value);
		}

		public void SetUniform(string name, ref Vector4 value) {
			GL.Uniform4(_uniformNamesToLocations[name], ref value);
		}

		/// <summary>
		/// transpose tells GL whether the matrix is given row-major rather than column-major.
		/// </summary>
		public void SetUniform(string name, bool transpose, ref Matrix4 matrix) {
			GL.UniformMatrix4(_uniformNamesToLocations[name], transpose, ref matrix);
		}

		[Conditional("DEBUG")]
		void ValidateId() {
			if (!GL.IsProgram(_programId))
				throw new Exception("Program not valid!");
		}

		public static explicit operator int(Program program) {
			return program._programId;
		}

		public void Delete() {
			GL.DeleteProgram(_programId);
			Trace.TraceDeleteProgram(_name);
			GC.SuppressFinalize(this);
		}

		~Program() {
			DeletionQueue.Enqueue(()=>{
				GL.DeleteProgram(_programId);
				Trace.TraceDeleteProgram(_name);
			});
		}
	}

	/// <summary>
	/// Owns one GL renderbuffer object. The two Storage overloads that take width first use the
	/// target from the last Bind; the overload that takes the format first always uses
	/// RenderbufferTarget.Renderbuffer.
	/// </summary>
	public class Renderbuffer : IDisposable {
		readonly string _name;

		public void Storage(int width, int height, RenderbufferStorage internalFormat) {
			GL.RenderbufferStorage(_target, internalFormat, width, height);
		}

		public void Storage(int width, int height, RenderbufferStorage internalFormat, int samples) {
			// samples sets the multisample count for the storage allocation.
			GL.RenderbufferStorageMultisample(_target, samples, internalFormat, width, height);
		}

		int _renderbufferId = -1;
		RenderbufferTarget _target = (RenderbufferTarget)(-1);

		public Renderbuffer(string name) {
			_name = name;
			Generate();
		}

		private void Generate() {
			GL.GenRenderbuffers(1, out _renderbufferId);
			Trace.TraceCreateRenderbuffer(_name);
		}

		/// <summary>
		/// Renderbuffer is the only target the switch in EnsureBound accepts, hence the default.
		/// </summary>
		public void Bind(RenderbufferTarget target = RenderbufferTarget.Renderbuffer) {
			GL.BindRenderbuffer(target, _renderbufferId);
			_target = target;
		}

		public void Storage(RenderbufferStorage internalFormat, int width, int height) {
			GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, internalFormat, width, height);
		}

		[Conditional("DEBUG")]
		private void EnsureBound() {
			if (_target == (RenderbufferTarget)(-1))
				throw new Exception("Renderbuffer not bound!");
			GetPName validate;
			switch (_target) {
				case RenderbufferTarget.Renderbuffer:
					validate = GetPName.RenderbufferBinding;
					break;
				default:
					throw new Exception("Unknown renderbuffer target!");
			}
			int bound;
			GL.GetInteger(validate, out bound);
			if (bound != _renderbufferId)
				throw new Exception("Renderbuffer not bound!");
		}

		[Conditional("DEBUG")]
		void ValidateId() {
			if (!GL.IsRenderbuffer(_renderbufferId))
				throw new Exception("Renderbuffer not valid!");
		}

		public static explicit operator int(Renderbuffer renderbuffer) {
			return renderbuffer._renderbufferId;
		}

		public void Delete() {
			GL.DeleteRenderbuffers(1, ref _renderbufferId);
			Trace.TraceDeleteRenderbuffer(_name);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Explicit implementation, so disposal goes through a using block or an IDisposable cast
		/// and does the same as Delete.
		/// </summary>
		void IDisposable.Dispose() {
			Delete();
		}

		~Renderbuffer() {
			DeletionQueue.Enqueue(()=>{
				GL.DeleteRenderbuffers(1, ref _renderbufferId);
				Trace.TraceDeleteRenderbuffer(_name);
			});
		}
	}

	/// <summary>
	/// Compiles one shader from source in the constructor; Program.Link attaches it through
	/// ShaderId.
	/// </summary>
	public class Shader : IDisposable {
		readonly string _name;
		readonly string _source;
		readonly ShaderType _shaderType;

		int _shaderId = -1;
		public int ShaderId {
			get { return _shaderId; }
		}

		public Shader(string name, string source, ShaderType shaderType) {
			_name = name;
			_source = source;
			_shaderType = shaderType;
			Compile();
		}

		private void Compile() {
			_shaderId = GL.CreateShader(_shaderType);

			GL.ShaderSource(_shaderId, _source);
			GL.CompileShader(_shaderId);

			int result;
			GL.GetShader(_shaderId, ShaderParameter.CompileStatus, out result);
			// Compile status 1 means success; otherwise the info log is read before throwing so
			// the ShaderException carries the compiler output.
			if (result != 1) {
				string compileLog = InfoLog;
				throw new ShaderException(_name, _source, compileLog, _shaderId, this, "Shader failed to compile.");
			}

			// Reached only after a successful compile.
			Trace.TraceCreateShader(_name);
		}

		public string InfoLog {
			get { return GL.GetShaderInfoLog(_shaderId); }
		}

		[Conditional("DEBUG")]
		void ValidateId() {
			if (!GL.IsShader(_shaderId))
				throw new Exception("Shader not valid!");
		}

		public static explicit operator int(Shader shader) {
			return shader._shaderId;
		}

		/// <summary>
		/// GL only flags a shader that is still attached to a program for deletion and frees it
		/// once it is detached.
		/// </summary>
		public void Delete() {
			GL.DeleteShader(_shaderId);
			Trace.TraceDeleteShader(_name);
			GC.SuppressFinalize(this);
		}

		~Shader() {
			DeletionQueue.Enqueue(()=>{
				GL.DeleteShader(_shaderId);
				Trace.TraceDeleteShader(_name);
			});
		}
		void IDisposable.Dispose() {
			Delete();
		}
	}

	/// <summary>
	/// Owns one GL texture object of a fixed target. MakeActive gives it a free texture unit on
	/// first use, and Program.SetUniform converts that unit into a sampler index.
	/// </summary>
	public class Texture : IDisposable {
		string _name;
		public TextureTarget Target { get; private set; }

		int _textureId = -1;
		/// <summary>
		/// The cast -1 means no unit is assigned; MakeActive assigns one lazily and Release clears
		/// it.
		/// </summary>
		TextureUnit _textureUnit = (TextureUnit)(-1);

		public TextureUnit TextureUnit {
			get { return _textureUnit; }
		}

		public Texture(string name, TextureTarget target) {
			_name = name;
			Target = target;
			Generate();
		}

		private void Generate() {
			_textureId = GL.GenTexture();
			Trace.TraceCreateTexture(_name);
		}

		/// <summary>
		/// Binds on whichever unit is active at the time, so call MakeActive first to bind on this
		/// texture's own unit.
		/// </summary>
		public void Bind() {
			GL.BindTexture(Target, _textureId);
		}

		/// <summary>
		/// Returned by Bind_ so that a using block unbinds the texture on exit; disposing a
		/// default-constructed handle throws NullReferenceException.
		/// </summary>
		public struct BindHandle : IDisposable {
			internal Texture Texture { get; set; }
			public void Dispose() {
				Texture.Release();
			}
		}

		public BindHandle Bind_() {
			Bind();
			return new BindHandle {Texture = this};
		}

		public void TexParameter(TextureParameterName pname, int param) {
			GL.TexParameter(Target, pname, param);
		}

		public void TexParameter(TextureParameterName pname, float[] param) {
			GL.TexParameter(Target, pname, param);
		}

		public void TexImage2D<T>(int level, PixelInternalFormat internalformat, int width, int height, int border,
			PixelFormat format, PixelType type, T[] pixels)
			where T : struct {
			// Level is not recorded by this overload; only the IntPtr overload updates it.
			GL.TexImage2D(Target, level, internalformat, width, height, border, format, type, pixels);
			Trace.TraceUpdateTexture(_name);
		}

		public int Level { get; private set; }

		public void TexImage2D(int level, PixelInternalFormat internalformat, int width, int height, int border,
			PixelFormat format, PixelType type, IntPtr pixels) {
			Level = level;
			GL.TexImage2D(Target, level, internalformat, width, height, border, format, type, pixels);
			Trace.TraceUpdateTexture(_name);
		}

		/// <summary>
		/// Convenience overload with defaults: level 0, border 0, and a zero pointer, which makes
		/// GL allocate storage without uploading pixels.
		/// </summary>
		public void TexImage2D_(PixelInternalFormat internalformat, int width, int height,
			PixelFormat format, PixelType type, int level = 0, int border = 0, IntPtr pixels = default (IntPtr)) {
			TexImage2D(level, internalformat, width, height, border, format, type, pixels);
		}

		public void CompressedTexImage2D<T>(int level, PixelInternalFormat internalformat, int width, int height,
			int border, int imageSize, T[] pixels) where T : struct {
			// imageSize is the byte size of the compressed data in pixels.
			GL.CompressedTexImage2D(Target, level, internalformat, width, height, border, imageSize, pixels);
			Trace.TraceUpdateTexture(_name);
		}

		public void GetTexImage2D<TArray>(int level, PixelFormat format, PixelType type, TArray[] pixels)
			where TArray : struct {
			// Reads the texture back into pixels, which must be large enough for the level in the
			// requested format and type.
			GL.GetTexImage(Target, level, format, type, pixels);
		}

		public void GenerateMipmap() {
			GenerateMipmapTarget target;
			// Only Texture2D is supported; every other target, listed or not, throws
			// NotImplementedException. GL generates mipmaps for the texture currently bound to
			// that target.
			switch (Target) {
				case TextureTarget.DetailTexture2DSgis:
					throw new NotImplementedException();
				case TextureTarget.ProxyTexture1D:
					throw new NotImplementedException();
				case TextureTarget.ProxyTexture1DArray:
					throw new NotImplementedException();
				case TextureTarget.ProxyTexture2D:
					throw new NotImplementedException();
				case TextureTarget.ProxyTexture2DArray:
					throw new NotImplementedException();
				case TextureTarget.ProxyTexture2DMultisample:
					throw new NotImplementedException();
				case TextureTarget.ProxyTexture2DMultisampleArray:
					throw new NotImplementedException();
				case TextureTarget.ProxyTexture3D:
					throw new NotImplementedException();
				case TextureTarget.ProxyTexture4DSgis:
					throw new NotImplementedException();
				case TextureTarget.ProxyTextureCubeMap:
					throw new NotImplementedException();
				case TextureTarget.ProxyTextureCubeMapArray:
					throw new NotImplementedException();
				case TextureTarget.ProxyTextureRectangle:
					throw new NotImplementedException();
				case TextureTarget.Texture1D:
					throw new NotImplementedException();
				case TextureTarget.Texture1DArray:
					throw new NotImplementedException();
				case TextureTarget.Texture2D:
					target = GenerateMipmapTarget.Texture2D;
					break;
				case TextureTarget.Texture2DArray:
					throw new NotImplementedException();
				case TextureTarget.Texture2DMultisample:
					throw new NotImplementedException();
				case TextureTarget.Texture2DMultisampleArray:
					throw new NotImplementedException();
				case TextureTarget.Texture3D:
					throw new NotImplementedException();
				case TextureTarget.Texture4DSgis:
					throw new NotImplementedException();
				case TextureTarget.TextureBaseLevel:
					throw new NotImplementedException();
				case TextureTarget.TextureBindingCubeMap:
					throw new NotImplementedException();
				case TextureTarget.TextureBuffer:
					throw new NotImplementedException();
				case TextureTarget.TextureCubeMap:
					throw new NotImplementedException();
				case TextureTarget.TextureCubeMapArray:
					throw new NotImplementedException();
				case TextureTarget.TextureCubeMapNegativeX:
					throw new NotImplementedException();
				case TextureTarget.TextureCubeMapNegativeY:
					throw new NotImplementedException();
				case TextureTarget.TextureCubeMapNegativeZ:
					throw new NotImplementedException();
				case TextureTarget.TextureCubeMapPositiveX:
					throw new NotImplementedException();
				case TextureTarget.TextureCubeMapPositiveY:
					throw new NotImplementedException();
				case TextureTarget.TextureCubeMapPositiveZ:
					throw new NotImplementedException();
				case TextureTarget.TextureMaxLevel:
					throw new NotImplementedException();
				case TextureTarget.TextureMaxLod:
					throw new NotImplementedException();
				case TextureTarget.TextureMinLod:
					throw new NotImplementedException();
				case TextureTarget.TextureRectangle:
					throw new NotImplementedException();
				default:
					throw new NotImplementedException();
			}
			GL.GenerateMipmap(target);
		}

		public void MakeActive() {
			// The first call picks a free unit; later calls reuse it until Release resets it.
			if (_textureUnit == (TextureUnit)(-1)) {
				AssignTextureUnit();
			}
			GL.ActiveTexture(_textureUnit);
		}

		/// <summary>
		/// Built once by reflection: every GetPName whose enum name begins with TextureBinding,
		/// used to test whether a unit has any texture bound.
		/// </summary>
		private static GetPName[] _textureBindingNames = 
			((GetPName[])Enum.GetValues(typeof(GetPName)))
			.Where(value => Enum.GetName(typeof(GetPName), value).StartsWith("TextureBinding")).ToArray();

		public void Release() {
			GL.BindTexture(Target, 0);
			// Unbinds on the currently active unit and clears the assignment, so the next
			// MakeActive searches for a unit again.
			_textureUnit = (TextureUnit)(-1);
		}

		[Conditional("DEBUG")]
		void EnsureActive() {
			int active;
			GL.GetInteger(GetPName.ActiveTexture, out active);
			if (_textureUnit != (TextureUnit)active)
				throw new Exception("Texture isn't active!");
		}

		[Conditional("DEBUG")]
		void EnsureActiveAndBound() {

		}

		/// <summary>
		/// Walks units 0 to max-1, making each active and taking the first where every binding
		/// query returns 0; with textures bound on units 0 and 1, unit 2 is chosen. A unit counts
		/// as free only by its bindings, so two textures given units before either is bound can
		/// receive the same one.
		/// </summary>
		private void AssignTextureUnit() {
			if (_textureUnit != (TextureUnit)(-1)) {
				throw new Exception("Texture was already assigned texture unit!");
			}

			int max;
			GL.GetInteger(GetPName.MaxCombinedTextureImageUnits, out max);

			for (int i = 0; i < max; i++) {
				// Leaves the scanned unit active, so after success the chosen unit is already
				// active.
				GL.ActiveTexture(TextureUnit.Texture0 + i);
				bool anyBound = _textureBindingNames.Any(getPName => {
					int bound;
					try {
						// A query that throws counts as nothing bound for that binding point.
						GL.GetInteger(getPName, out bound);
					}
					catch {
						return false; //throws for TextureCubeMap*
					}
					return bound != 0;
				});

				if (!anyBound) {
					_textureUnit = TextureUnit.Texture0 + i;
					return;
				}
			}

			// Reached only when every unit up to the combined limit has something bound.
			throw new Exception("No free texture unit!");
		}

		[Conditional("DEBUG")]
		void ValidateId() {
			if(!GL.IsTexture(_textureId))
				throw new Exception("Texture not valid!");
		}

		public static explicit operator int(Texture texture) {
			return texture._textureId;
		}

		public void Delete() {
			GL.DeleteTexture(_textureId);
			Trace.TraceDeleteTexture(_name);
			// Stops the finalizer from enqueuing a second deletion.
			GC.SuppressFinalize(this);
		}
		void IDisposable.Dispose() {
			Delete();
		}

		~Texture() {
			DeletionQueue.Enqueue(()=>{
				GL.DeleteTexture(_textureId);
				Trace.TraceDeleteTexture(_name);
			});
		}
	}
}
