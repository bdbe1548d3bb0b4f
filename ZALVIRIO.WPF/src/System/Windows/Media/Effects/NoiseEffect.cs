/*
 * Applies a pixel shader that combines the element's own rendering with a tiled noise texture. The
 * constructor loads the shader and noise.png as pack resources from the ZALVIRIO.WPF assembly,
 * wraps the image in a tiling brush and pushes all three inputs to the shader. Input and
 * RandomInput feed sampler registers 0 and 1, and Ratio feeds float constant register 0, with a
 * default of 0.5.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace System.Windows.Media.Effects
{
    ///https://learn.microsoft.com/en-us/dotnet/api/system.windows.media.effects.shadereffect?view=windowsdesktop-7.0
        
    public class NoiseEffect : ShaderEffect
    {
        public NoiseEffect()
        {
            // Each instance builds its own PixelShader and bitmap, and both pack URIs resolve only
            // if the files are built into the assembly as resources.
            PixelShader pixelShader = new PixelShader();
			pixelShader.UriSource = new Uri(@"pack://application:,,,/ZALVIRIO.WPF;component/System.Windows/Media/Effects/Noise.ps");
			
            this.PixelShader = pixelShader;
            
            var noisebitmap = new System.Windows.Media.Imaging.BitmapImage();
            noisebitmap.BeginInit();
            noisebitmap.UriSource = new Uri("pack://application:,,,/ZALVIRIO.WPF;component/Images/noise.png");
            noisebitmap.EndInit();

            var randomTexture = new ImageBrush(noisebitmap);            
            
            // Viewport must scale the real texture down
            randomTexture.TileMode = TileMode.Tile;
            // Absolute units fix each tile at 800 by 600 device-independent pixels whatever the
            // element's size, so larger elements repeat the texture.
            randomTexture.Viewport = new Rect(0, 0, 800, 600);
            randomTexture.ViewportUnits = BrushMappingMode.Absolute;
            
            RandomInput = randomTexture; 
            

            // Send the initial property values to the shader
            UpdateShaderValue(InputProperty);
            // Without these calls the shader would not receive values that stay at their defaults,
            // such as Ratio's 0.5.
            UpdateShaderValue(RandomInputProperty);
            UpdateShaderValue(RatioProperty);            
        }



        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }

        public Brush RandomInput
        {
            get { return (Brush)GetValue(RandomInputProperty); }
            set { SetValue(RandomInputProperty, value); }
        }



        public double Ratio
        {
            get { return (double)GetValue(RatioProperty); }
            set { SetValue(RatioProperty, value); }
        }

        /// <summary>
        /// Static fields are initialized before any instance constructor runs, so the constructor
        /// can use these properties even though they are declared after it.
        /// </summary>
        public static readonly DependencyProperty InputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(NoiseEffect), 0);

        public static readonly DependencyProperty RandomInputProperty =
            ShaderEffect.RegisterPixelShaderSamplerProperty("RandomInput", typeof(NoiseEffect), 1);

        

        public static readonly DependencyProperty RatioProperty =
            DependencyProperty.Register("Ratio", typeof(double), typeof(NoiseEffect),
                                        new UIPropertyMetadata(0.5, PixelShaderConstantCallback(0)));
    }
}
