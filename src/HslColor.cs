/*
 * Represents a colour as a hue in degrees plus saturation and lightness as fractions from 0 to 1,
 * and converts it to and from WPF RGB colours. FromRgb scales each channel to 0..1 and takes
 * lightness from the channel extremes. ToRgb clamps S and L, builds two intermediate levels and
 * samples each channel through hue_2_rgb at the hue offset by plus one third, zero and minus one
 * third.
 */
using System;
using System.Windows.Media;

namespace DevComponents.WPF.Controls
{
   public class HslColor
   {
       #region Public Properties

       public double H { get; set; }
       public double S { get; set; }
       public double L { get; set; }

       #endregion Public Properties

       #region Constructor

       public HslColor()
       {
       }

       public HslColor(double h, double s, double l)
       {
           H = h;
           S = s;
           L = l;
       }

       #endregion Constructor
       
       public Color ToRgb()
       {
           return ToRgb(H, S, L);
       }

       public static HslColor FromRgb(Color rgb)
       {
           return FromRgb(rgb.R, rgb.G, rgb.B);
       }

       public static HslColor FromRgb(int r, int g, int b)
       {
           var hslColor = new HslColor();
           double rd = r / 255.0;
           double gd = g / 255.0;
           double bd = b / 255.0;
           double max = Math.Max(rd, Math.Max(gd, bd));
           double min = Math.Min(rd, Math.Min(gd, bd));
           double chroma = max - min;
    
           hslColor.L = (max + min) / 2;
           // Equal channels mean grey: with no chroma, saturation and hue are 0, and the divisions
           // by chroma below are never reached.
           if (max == min)
           {
               hslColor.S = 0;
               hslColor.H = 0;
           }
           else
           {
               if (hslColor.L <= .5)
                   hslColor.S = (max - min) / (max + min);
               else
                   hslColor.S = (max - min) / (2 - max - min);
               // Example, pure red (255,0,0): max is 1 and min is 0, so L is 0.5 and S is 1; dr is
               // 0.5 and dg and db are both 2/3, so h = db - dg = 0 and H = 0. Pure green gives h
               // = 1/3, so H = 120.
               double dr = ((max - rd) / 6 + chroma / 2) / chroma;
               double dg = ((max - gd) / 6 + chroma / 2) / chroma;
               double db = ((max - bd) / 6 + chroma / 2) / chroma;
    
               double h = 0;
               if (rd == max)
                   h = db - dg;
               else if (gd == max)
                   h = 1.0/3.0 + dr - db;
               else if (bd == max)
                   h = 2.0/3.0 + dg - dr;
               if (h < 0)
                   h += 1;
               if (h > 1)
                   h -= 1;
               hslColor.H = 360 * h;
           }
           return hslColor;
       }

       /// <summary>
       /// Only S and L are clamped. Hue is not, and hue_2_rgb wraps it by a single step of one, so
       /// hues from 0 to 360 map as expected.
       /// </summary>
       public static Color ToRgb(double h, double s, double l)
       {
           if (l < 0)
               l = 0;
           else if (l > 1)
               l = 1;
    
           if (s < 0)
               s = 0;
            else if (s > 1)
               s = 1;

           double r, g, b;
           
           if (s == 0)
           {
               // This path casts to byte before the final rounding, so L = 0.5 yields 127 for
               // every channel.
               r = (byte) (l*255.0);
               g = (byte) (l*255.0);
               b = (byte) (l*255.0);
           }
           else
           {
               double t1, t2, t3;
               if (l < .5)
                   t2 = l*(1.0 + s);
               else
                   t2 = (l + s) - (s*l);
               var h2 = h/360.0;
               t1 = 2*l - t2;
    
               // Example, H 0, S 1, L 0.5: t2 = 1 and t1 = 0. Red samples hue 1/3 and gets t2,
               // green samples 0 and gets t1, and blue wraps to 2/3 and gets t1, giving (255, 0,
               // 0).
               r = 255.0*hue_2_rgb(t1, t2, h2 + (1.0/3));
               g = 255.0*hue_2_rgb(t1, t2, h2);
               b = 255.0*hue_2_rgb(t1, t2, h2 - (1.0/3));
           }
           return Color.FromRgb((byte) Math.Round(r), (byte) Math.Round(g), (byte) Math.Round(b));
       }

       /// <summary>
       /// A piecewise-linear ramp over vh in 0..1: it rises from v1 to v2 over the first sixth,
       /// stays at v2 until one half, falls back to v1 by two thirds, and then stays at v1.
       /// </summary>
       private static double hue_2_rgb(double v1, double v2, double vh)
       {
           if (vh < 0)
               vh += 1;
           if (vh > 1)
               vh -= 1;
           if ((6*vh) < 1)
               return (v1 + (v2 - v1)*6*vh);
           if ((2*vh) < 1)
               return (v2);
           if ((3*vh) < 2)
               return (v1 + (v2 - v1)*(((2.0/3) - vh)*6));
           return v1;
       }
   }
}
