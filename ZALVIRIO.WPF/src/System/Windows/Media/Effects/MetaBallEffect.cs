using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace System.Windows.Media.Effects
{
    ///https://learn.microsoft.com/en-us/dotnet/api/system.windows.media.effects.shadereffect?view=windowsdesktop-7.0
        
    public class MetaBallEffect : ShaderEffect
    {
        /// <summary>
        /// Loaded once in the static constructor and shared by every instance; the .ps file must be
        /// built into ZALVIRIO.WPF as a Resource, or the pack URI fails to resolve.
        /// </summary>
        private static PixelShader? _pixelShader = null;

        /// <summary>
        /// Bound to sampler register 0 with bilinear sampling; when applied as an Effect, WPF fills
        /// it with the element's rendered image.
        /// </summary>
        public static readonly DependencyProperty InputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(MetaBallEffect), 0, SamplingMode.Bilinear);

        /// <summary>
        /// Sent to shader constant register c0; DarkGray applies until a color is set.
        /// </summary>
        public static readonly DependencyProperty BaseColorInputProperty =
            DependencyProperty.Register("BaseColorInput", typeof(Color), typeof(MetaBallEffect),
                                    new UIPropertyMetadata(Colors.DarkGray, PixelShaderConstantCallback(0)));
        
        static MetaBallEffect()     
        {

            _pixelShader = new PixelShader() 
            { 
                UriSource = new Uri(@"pack://application:,,,/ZALVIRIO.WPF;component/System.Windows/Media/Effects/MetaBallSurfaceEffect.ps") 
            };
        }

        public MetaBallEffect()
        {
            PixelShader = _pixelShader;

            // Update each DependencyProperty that's registered with a shader register.  This
            // is needed to ensure the shader gets sent the proper default value.
            UpdateShaderValue(BaseColorInputProperty);
            UpdateShaderValue(InputProperty);
        }

        /// <summary>
        /// Sets the color before pushing values, so the shader gets the supplied color rather than
        /// the DarkGray default.
        /// </summary>
        public MetaBallEffect(Color basecolor)
        {
            PixelShader = _pixelShader;
            BaseColorInput = basecolor;
            // Update each DependencyProperty that's registered with a shader register.  This
            // is needed to ensure the shader gets sent the proper default value.
            UpdateShaderValue(BaseColorInputProperty);
            UpdateShaderValue(InputProperty);
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }
        
        public Color BaseColorInput
        {
            get { return (Color)GetValue(BaseColorInputProperty); }
            set { SetValue(BaseColorInputProperty, value); }
        }
    }
}
