using OpenTK.Graphics.OpenGL;
using ValtaTo.Core.Logger;
using ValtaTo.Core.Transitions;
using System;

namespace ValtaTo.Core.Platforms.OpenGL
{
    /// <summary>
    /// Owns one linked GL program; it must be created and deleted while the canvas context is
    /// current.
    /// </summary>
    public class OpenGLShader : Shader
    {
        private int _handle;

        public OpenGLShader(string vertexShaderSource, string fragmentShaderSource) : base(vertexShaderSource, fragmentShaderSource)
        {
            // There are several different types of shaders, but the only two you need for basic rendering are the vertex and fragment shaders.
            // The vertex shader is responsible for moving around vertices, and uploading that data to the fragment shader.
            // The fragment shader is responsible for then converting the vertices to "fragments", which represent all the data OpenGL needs to draw a pixel.

            // Load vertex shader and compile
            int VertexShader = LoadShader(vertexShaderSource, ShaderType.VertexShader);

            // We do the same for the fragment shader.
            int FragmentShader = LoadShader(fragmentShaderSource, ShaderType.FragmentShader);

            // These two shaders must then be merged into a shader program, which can then be used by OpenGL.
            // To do this, create a program...
            _handle = GL.CreateProgram();
            // Attach both shaders...
            GL.AttachShader(_handle, VertexShader);
            GL.AttachShader(_handle, FragmentShader);
            // And then link them together.
            GL.LinkProgram(_handle);

            // When the shader program is linked, it no longer needs the individual shaders attached to it; the compiled code is copied into the shader program.
            // Detach them, and then delete them.
            GL.DetachShader(_handle, VertexShader);
            GL.DetachShader(_handle, FragmentShader);
            GL.DeleteShader(VertexShader);
            GL.DeleteShader(FragmentShader);
        }

        public override void Dispose()
        {
            GL.DeleteProgram(_handle);
        }

        public override void Bind()
        {
            GL.UseProgram(_handle);
        }

        public override void Unbind()
        {
            GL.UseProgram(0);
        }

        public void SetUniform1f(string name, float value)
        {
            // Uniform locations are looked up by name on every call. A name the shader lacks gives
            // -1, which GL ignores, so transition parameters not used by a snippet are dropped
            // without error.
            int location = GL.GetUniformLocation(_handle, name);
            GL.Uniform1(location, value);
        }

        public void SetUniform1i(string name, int value)
        {
            int location = GL.GetUniformLocation(_handle, name);
            GL.Uniform1(location, value);
        }

        private int LoadShader(string shaderSource, ShaderType type)
        {
            int shader = GL.CreateShader(type);
            GL.ShaderSource(shader, shaderSource);
            GL.CompileShader(shader);
            // A non-empty info log is logged as an error, warnings too; only a failed compile throws.
            string infoLog = GL.GetShaderInfoLog(shader);
            if (!String.IsNullOrEmpty(infoLog))
            {
                Log.Error($"Failed to compile shader {type}: {infoLog}");
            }
            GL.GetShader(shader, ShaderParameter.CompileStatus, out int compiled);
            if (compiled == 0)
            {
                throw new InvalidOperationException($"Failed to compile shader {type}: {infoLog}");
            }

            return shader;
        }
    }
}
