/*
 * Stores 16-bit RGB as interleaved row-major ushort triples, resamples it bilinearly, crops it,
 * and converts to and from 8-bit bytes.
 */
using System; using System.Threading.Tasks;

namespace BlendIt.Core;

public sealed class Raster {
 /// <summary>
 /// Pixels must hold exactly width*height*3 values; checked multiplication throws on overflow.
 /// </summary>
 public Raster(int width, int height, ushort[] pixels) { if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width)); Width = width; if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height)); Height = height; if (pixels.Length != checked(width * height * 3)) throw new ArgumentException("Invalid RGB pixel count"); Pixels = pixels; }
 public int Width { get; } public int Height { get; } public ushort[] Pixels { get; }
 public static Raster Empty(int w,int h)=>new(w,h,new ushort[checked(w*h*3)]);
 /// <summary>
 /// Rounds, then clamps to 0..65535, so 70000 becomes 65535.
 /// </summary>
 public static ushort Quantum(double v)=>(ushort)Math.Clamp(Math.Round(v),0,65535);
 /// <summary>
 /// Bilinear weights come from the fractional parts: x=1.25 mixes 75% of column 1 with 25% of
 /// column 2.
 /// </summary>
 public double Sample(double x,double y,int c){x=Math.Clamp(x,0,Width-1);y=Math.Clamp(y,0,Height-1);int x0=(int)x,y0=(int)y,x1=Math.Min(x0+1,Width-1),y1=Math.Min(y0+1,Height-1);double a=x-x0,b=y-y0;double p00=Pixels[(y0*Width+x0)*3+c],p10=Pixels[(y0*Width+x1)*3+c],p01=Pixels[(y1*Width+x0)*3+c],p11=Pixels[(y1*Width+x1)*3+c];return(p00*(1-a)+p10*a)*(1-b)+(p01*(1-a)+p11*a)*b;}
 /// <summary>
 /// Adding 128 before dividing by 257 rounds, and 65535 maps back to 255.
 /// </summary>
 public byte[] ToRgb24Bytes(){var r=new byte[Pixels.Length];for(int i=0;i<r.Length;i++)r[i]=(byte)((Pixels[i]+128)/257);return r;}
 public static Raster FromRgb24(int width,int height,byte[] bytes){if(bytes.Length!=checked(width*height*3))throw new ArgumentException("Invalid RGB24 buffer");var q=new ushort[bytes.Length];for(int i=0;i<bytes.Length;i++)q[i]=(ushort)(bytes[i]*257);return new Raster(width,height,q);}
 /// <summary>
 /// Half-pixel offsets align pixel centres; each parallel iteration writes only its own row.
 /// </summary>
 public Raster Resize(int w,int h){var r=Empty(w,h);Parallel.For(0,h,y=>{for(int x=0;x<w;x++)for(int c=0;c<3;c++)r.Pixels[(y*w+x)*3+c]=Quantum(Sample((x+.5)*Width/w-.5,(y+.5)*Height/h-.5,c));});return r;}
 /// <summary>
 /// Returns itself when already within max: 2400x1600 at 1200 gives 1200x800.
 /// </summary>
 public Raster Thumbnail(int max=1200){double s=Math.Min(1,(double)max/Math.Max(Width,Height));return s==1?this:Resize(Math.Max(1,(int)Math.Round(Width*s)),Math.Max(1,(int)Math.Round(Height*s)));}
 /// <summary>
 /// With zoom 2, a 1000-wide image gives a 500-wide window centred on the cx,cy fractions and
 /// clamped inside.
 /// </summary>
 public Raster Crop(bool square,double zoom,double cx,double cy){if(!double.IsFinite(zoom)||zoom<1||zoom>10)throw new ArgumentOutOfRangeException(nameof(zoom));int w=Math.Max(1,(int)Math.Round((square?Math.Min(Width,Height):Width)/zoom)),h=Math.Max(1,(int)Math.Round((square?Math.Min(Width,Height):Height)/zoom));int x=(int)Math.Clamp(Math.Round(cx*Width-w/2d),0,Width-w),y=(int)Math.Clamp(Math.Round(cy*Height-h/2d),0,Height-h);var r=Empty(w,h);for(int l=0;l<h;l++)Array.Copy(Pixels,((y+l)*Width+x)*3,r.Pixels,l*w*3,w*3);return r;}
}
