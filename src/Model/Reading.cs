/*
 * Defines Reading, a mutable holder of five public float fields, each zero until assigned.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace Model
{
   public class Reading
   {
       public float CoordinateX;
       public float CoordinateY;
       public float CoordinateZ;
       public float Alpha;
       public float Beta;
   }
}
