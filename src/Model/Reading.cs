using System;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using int2 = System.Int32;
using int16 = System.Int16;
using uint8 = System.Byte;
using float4 = System.Single;
using ulong16 = System.UInt64;

namespace Model
{
   /// <summary>
   /// Reference type with mutable public fields, so copies share state; unset values read zero.
   /// </summary>
   public class Reading
   {
       public float CoordinateX;
       public float CoordinateY;
       public float CoordinateZ;
       public float Alpha;
       public float Beta;
   }
}
