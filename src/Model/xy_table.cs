/*
 * Precomputes the cosine and sine of each beam's angle into shared static tables.
 * Init_Sin_Cos_Table must run before get_x_table and get_y_table. It starts from Total_Angle plus
 * tilt plus an offset for the install position.
 */
using System;

namespace GUI.Model
{
    public class xy_table
    {
        private static double[] x_table = new double[MainModel.beam_value];

        private static double[] y_table = new double[MainModel.beam_value];

        private static void EnsureSize()
        {
            if (x_table.Length != MainModel.beam_value)
            {
                x_table = new double[MainModel.beam_value];
                y_table = new double[MainModel.beam_value];
            }
        }

        public static void Init_Sin_Cos_Table(double tilt, string Install_Postion)
        {
            EnsureSize();
            int i;
            double total_Angle = MainModel.Total_Angle + tilt;
            // Dividing by beam_value-1 puts the last beam exactly Total_Angle below the first.
            double step_angle = MainModel.Total_Angle / (MainModel.beam_value - 1);
            double angle = 0.0;

            total_Angle += InstallPositionHelper.GetAngleOffset(Install_Postion);

            for (i = 0; i < MainModel.beam_value; i++)
            {
                // The angle falls as the index grows, so index 0 holds the largest angle.
                angle = total_Angle - step_angle * i;
                y_table[i] = Math.Sin(angle * Math.PI / 180.0);
                x_table[i] = Math.Cos(angle * Math.PI / 180.0);
            }
        }

        public static double get_x_table(int index)
        {
            return x_table[index];
        }

        public static double get_y_table(int index)
        {
            return y_table[index];
        }
    }
}
