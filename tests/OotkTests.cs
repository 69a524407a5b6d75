/*
 * Exercises the OpenGL wrapper types against a real context. WithContext opens a 16×16 GameWindow,
 * makes its context current and runs the test body inside it. One test wires a program, buffer,
 * vertex array, texture, renderbuffer and framebuffer together, draws a triangle off screen and
 * reads the pixels back. Others check that compile and link failures carry their logs, that
 * textures get distinct units and mipmaps, and that the deletion queue runs items added while it
 * drains. Objects are deleted inside the body while the context still exists.
 */
using System;
using System.Collections.Generic;
using OOTK;
using OOTK.Exceptions;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Xunit;
using Buffer = OOTK.Buffer;

namespace Tests
{
    /// <summary>
    /// Each test that draws makes its own window, since a GL context belongs to its thread.
    /// </summary>
    public class OotkTests
    {
        const string VertexSource = "#version 330\nin vec2 position;\nvoid main() { gl_Position = vec4(position, 0.0, 1.0); }";
        // A uniform name longer than a default StringBuilder's 16 characters.
        const string ColorUniform = "fragmentColorSetByTheApplication";
        /// <summary>
        /// The fragment shader outputs only the uniform, so every covered pixel takes exactly the
        /// colour set below.
        /// </summary>
        const string FragmentSource = "#version 330\nuniform vec4 " + ColorUniform + ";\nout vec4 fragColor;\nvoid main() { fragColor = " + ColorUniform + "; }";

        static void WithContext(Action action)
        {
            // Disposing the window ends the context along with the test.
            using (var window = new GameWindow(16, 16))
            {
                window.MakeCurrent();
                action();
            }
        }

        [Fact]
        public void TriangleIsDrawnIntoATextureOffScreen()
        {
            WithContext(() =>
            {
                var program = new Program("flat",
                    new Shader("flat.vert", VertexSource, ShaderType.VertexShader),
                    new Shader("flat.frag", FragmentSource, ShaderType.FragmentShader));
                var buffer = new Buffer("triangle");
                buffer.Bind(BufferTarget.ArrayBuffer);
                // Three 2D points, (-1,-1), (1,-1) and (-1,1), cover the lower-left half of clip
                // space across the diagonal.
                buffer.BufferData(new[] { -1f, -1f, 1f, -1f, -1f, 1f }, BufferUsageHint.StaticDraw);
                var vao = new VertexArrayObject("triangle");
                vao.Bind();
                // Two floats per vertex: the stride is 8 bytes, two 4-byte floats, starting at
                // offset 0.
                vao.EnableVertexAttribPointer(program, "position", 2, VertexAttribPointerType.Float, false, 8, 0);
                var texture = new Texture("target", TextureTarget.Texture2D);
                texture.Bind();
                // Allocates 16×16 RGBA8 storage with no initial data, as the framebuffer's colour
                // target.
                texture.TexImage2D_(PixelInternalFormat.Rgba8, 16, 16, PixelFormat.Rgba, PixelType.UnsignedByte);
                var depth = new Renderbuffer("depth");
                depth.Bind();
                depth.Storage(16, 16, RenderbufferStorage.DepthComponent24);
                var framebuffer = new Framebuffer("offscreen");
                framebuffer.Bind(FramebufferTarget.Framebuffer);
                framebuffer.Texture2D_(texture, FramebufferAttachment.ColorAttachment0);
                framebuffer.Renderbuffer(FramebufferAttachment.DepthAttachment, depth);
                // Drawing into an incomplete framebuffer would leave the texture unchanged, so
                // completeness is checked first.
                Assert.Equal(FramebufferErrorCode.FramebufferComplete, framebuffer.FramebufferStatus);

                GL.Viewport(0, 0, 16, 16);
                // A blue clear marks every pixel the triangle does not reach.
                GL.ClearColor(0f, 0f, 1f, 1f);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
                program.Use();
                var color = new Vector4(1f, 0.5f, 0f, 1f);
                program.SetUniform(ColorUniform, ref color);
                GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
                framebuffer.Release();
                var pixels = new byte[16 * 16 * 4];
                texture.GetTexImage2D(0, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);

                // Pixel (row 2, col 2) lies inside the triangle and holds the uniform colour,
                // where 0.5 reads back as 128. Pixel (13, 13) lies past the diagonal and keeps the
                // blue clear colour. Byte offset is (row × 16 + col) × 4.
                Assert.Equal(new byte[] { 255, 128, 0, 255 }, new ArraySegment<byte>(pixels, (2 * 16 + 2) * 4, 4));
                Assert.Equal(new byte[] { 0, 0, 255, 255 }, new ArraySegment<byte>(pixels, (13 * 16 + 13) * 4, 4));
                // The program's uniform list must report the long name in full with type vec4.
                Assert.Contains(program.Uniforms, x => x.Name == ColorUniform && x.Type == ActiveUniformType.FloatVec4);

                vao.Delete();
                buffer.Delete();
                framebuffer.Delete();
                depth.Delete();
                texture.Delete();
                program.Delete();
            });
        }

        [Fact]
        public void CompileAndLinkFailuresCarryTheirLogs()
        {
            WithContext(() =>
            {
                const string broken = "#version 330\nvoid main() { oops }";
                // Compiling a syntax error throws ShaderException, which keeps the exact source
                // and a non-empty driver log.
                var shaderException = Assert.Throws<ShaderException>(() => new Shader("broken", broken, ShaderType.FragmentShader));
                Assert.Equal(broken, shaderException.ShaderSource);
                Assert.NotEmpty(shaderException.ShaderInfoLog);

                // This compiles because f is declared, but linking fails since f is never defined.
                // ProgramException then holds the log and the shaders it was given.
                var unresolved = new Shader("unresolved", "#version 330\nout vec4 c;\nvec4 f();\nvoid main() { c = f(); }", ShaderType.FragmentShader);
                var programException = Assert.Throws<ProgramException>(() => new Program("unlinked", unresolved));
                Assert.NotEmpty(programException.ProgramInfoLog);
                Assert.Same(unresolved, programException.Shaders[0]);
            });
        }

        [Fact]
        public void TexturesGetTheirOwnUnitsAndMipmaps()
        {
            WithContext(() =>
            {
                var first = new Texture("first", TextureTarget.Texture2D);
                var second = new Texture("second", TextureTarget.Texture2D);
                first.MakeActive();
                first.Bind();
                second.MakeActive();
                second.Bind();

                // After MakeActive on each texture, the two report different texture units.
                Assert.NotEqual(first.TextureUnit, second.TextureUnit);

                // Mipmaps are generated only after level 0 has storage, and GL must then report no
                // error.
                second.TexImage2D(0, PixelInternalFormat.Rgba8, 4, 4, 0, PixelFormat.Rgba, PixelType.UnsignedByte, new byte[4 * 4 * 4]);
                second.GenerateMipmap();
                Assert.Equal(ErrorCode.NoError, GL.GetError());
                // GenerateMipmap on a 3D texture throws NotImplementedException.
                Assert.Throws<NotImplementedException>(() => new Texture("volume", TextureTarget.Texture3D).GenerateMipmap());
                first.Delete();
                second.Delete();
            });
        }

        [Fact]
        public void DeletionQueueRunsWhatIsQueuedWhileItDrains()
        {
            // Inside a context, since the queue may also hold deletions from earlier tests' finalizers.
            WithContext(() =>
            {
                var ran = new List<string>();
                // The first item queues a second while ProcessAll is running. Both must run in
                // that one call, in queue order.
                DeletionQueue.Enqueue(() =>
                {
                    ran.Add("first");
                    DeletionQueue.Enqueue(() => ran.Add("second"));
                });

                DeletionQueue.ProcessAll();

                Assert.Equal(new[] { "first", "second" }, ran);
            });
        }
    }
}
