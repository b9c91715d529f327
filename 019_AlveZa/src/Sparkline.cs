/*
 * Renders a DevExpress sparkline from one numeric column of a DataSet table. The constructor picks
 * the view type first, then keeps DataMember and ValueMember and passes every other key to the
 * control's Properties through ControlUtils.SetValue. Drawing finds the table and column by name,
 * converts each row to a double and draws the control to a bitmap. The static Draw stretches that
 * bitmap into the box before disposing the control.
 */
using System;
using System.Collections.Generic;
using DevExpress.XtraEditors;
using System.Drawing;
using System.Data;
using DevExpress.Sparkline;

namespace AlveZa
{
    public class Sparkline
    {
        /// <summary>
        /// Table and column names read from the DataMember and ValueMember keys; they stay null
        /// when those keys are absent.
        /// </summary>
        private string ValueMember;
        private string DataMember;

        private SparklineEdit Control = new SparklineEdit();

        public Sparkline(Size size, Dictionary<string, string> Properties)
        {            
            Control.Size = size;
            Control.ForeColor = Color.Black;
            Control.BackColor = Color.White;
            Control.Properties.View = new LineSparklineView();

            // If type must read first, even we set it up lately
            foreach (KeyValuePair<string,string> P in Properties)
            {
                // Setting a view replaces the whole view object, so this pass must finish before
                // any View.* setting is applied to it.
                switch (P.Key)
                {
                    case "View.Type":
                        switch (P.Value)
                        {
                            case "Line": Control.Properties.View = new LineSparklineView(); break;
                            case "Area": Control.Properties.View = new AreaSparklineView(); break;
                            case "Bar": Control.Properties.View = new BarSparklineView(); break;
                            case "WinLoss": Control.Properties.View = new WinLossSparklineView(); break;
                        }
                        break;
                }
            }
            // Red is applied after the view is chosen, so a View.Color key in the next pass
            // overrides it.
            Control.Properties.View.Color = Color.Red;

            foreach (KeyValuePair<string,string> P in Properties)
            {
                switch (P.Key)
                {
                    case "ValueMember":
                        ValueMember = P.Value;
                        break;

                    case "DataMember":
                        DataMember = P.Value;
                        break;

                    case "View.Type":
                        
                        // View.Type was handled in the first pass and is kept away from reflection
                        // here.
                        break;

                    default:
                        // Dotted keys walk into nested objects; for example, View.Color reaches
                        // the current view.
                        ControlUtils.SetValue(Control.Properties, P.Key, P.Value);
                        break;
                }
            }           
        }

        public Bitmap Draw(double[] Values)
        {            
            Control.EditValue = Values;

            Bitmap B = new Bitmap(Control.Width, Control.Height);
            Control.DrawToBitmap(B, new Rectangle(0, 0, Control.Width, Control.Height));
            return B;            
        }

        public Bitmap Draw(DataSet Set)
        {
            foreach (DataTable Table in Set.Tables)
            {                
                if (Table.TableName == DataMember)
                {
                    // The array is sized to the row count. A row whose value fails conversion is
                    // skipped and j stays put, so failures leave zeros at the end: values 1, x, 3
                    // give [1, 3, 0].
                    double[] Values = new double[Table.Rows.Count];
                    int i = 0;
                    // The column index is found by exact name match; when no column matches, i
                    // equals the column count and every value stays 0.
                    foreach(DataColumn C in Table.Columns)
                    {
                        if (C.ColumnName == ValueMember) break;
                        i++;
                    }
                    int j = 0;
                    if (i != Table.Columns.Count)
                    {
                        foreach (DataRow R in Table.Rows)
                        {
                            try
                            {
                                object V = R.ItemArray[i];
                                if (!(V is double)) V = Convert.ChangeType(V, typeof(double));
                                Values[j++] = (double)V;
                            }
                            catch { }
                        }                    
                    }
                    // Only the first table with a matching name is drawn.
                    return Draw(Values);
                }
            }

            // With no matching table, the result is a blank bitmap of the control's size.
            return new Bitmap(Control.Width, Control.Height);
        }

        /// <summary>The engine's call: drawn through the Graphics overload on each surface of the canvas.</summary>
        internal static void Draw(RectangleF BoxF, DataSet Set, Dictionary<string, string> Properties, MixedGraphics g, float scaleFactor, FontHelper fontHelper)
        {
            g.DrawWith(BoxF, (box, graphics) => Draw(box, Set, Properties, graphics));
        }

        public static void Draw(RectangleF BoxF, DataSet Set, Dictionary<string, string> Properties, Graphics g)
        {
            Sparkline SparkLine = new Sparkline(new Size((int)(BoxF.Width * g.DpiX), (int)(BoxF.Height * g.DpiY)), Properties);            
            // The using block disposes the control after its bitmap has been drawn into the box.
            using (SparkLine.Control)
            {
                Bitmap B = SparkLine.Draw(Set);
                g.DrawImage(B, BoxF);
            }
        }
    }
}
