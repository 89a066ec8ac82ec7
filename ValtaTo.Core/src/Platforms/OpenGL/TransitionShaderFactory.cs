/*
 * Builds a transition shader program by inserting a GLSL snippet into a fixed fragment-shader
 * template. That template is paired with a vertex shader that stretches the full-screen quad over
 * the texture space. The snippet must define vec4 transition(vec2), which main calls for each
 * pixel, and it can use getFromColor, getToColor, progress and ratio.
 */
using SkiaSharp;
using System;
using System.Linq;

namespace ValtaTo.Core.Platforms.OpenGL
{
    public class TransitionShaderFactory
    {
        /// <summary>
        /// Maps clip space to texture space, for example position (-1,-1) to _uv (0,0) and (1,1) to
        /// (1,1).
        /// </summary>
        private const string VertexShader = @"
            #version 330 core

            layout (location = 0) in vec2 position;
            out vec2 _uv;

            void main() {
                gl_Position = vec4(position, 0.0, 1.0);
                _uv = vec2(0.5, 0.5) * (position + vec2(1.0, 1.0));
            }
        ";

        /// <summary>
        /// The provider sets _fromR and _toR equal to ratio, so both scale factors are 1 and uv
        /// samples unchanged.
        /// </summary>
        private const string PartialFragmentShader = @"
            #version 330 core

            precision highp float;

            in vec2 _uv;
            out vec4 _fragColor;

            uniform sampler2D from, to;
            uniform float progress, ratio, _fromR, _toR;

            vec4 getFromColor(vec2 uv) {
                return texture(from, .5 + (uv - .5) * vec2(min(ratio / _fromR, 1.), min(_fromR / ratio, 1.)));
                // return texture(from, uv);
            }

            vec4 getToColor(vec2 uv) {
                return texture(to, .5 + (uv - .5) * vec2(min(ratio / _toR, 1.), min(_toR / ratio, 1.)));
                // return texture(to, uv);
            }

            // GLSL Transition snippet
            {TransitionPart}

            void main() {
                _fragColor = transition(_uv);
            }
        ";

        public static OpenGLShader Create(string partialTransitionFragmentShader)
        {
            // A snippet that fails to compile throws InvalidOperationException from the
            // OpenGLShader constructor.
            string fullFragmentShader = PartialFragmentShader.Replace("{TransitionPart}", partialTransitionFragmentShader);

            // Create a shader based on the partial fragment shader
            return new OpenGLShader(VertexShader, fullFragmentShader);
        }
    }
}
