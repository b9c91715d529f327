/*
 * Renders a DevExpress chart whose layout is an XML string under the Xml key and whose data comes
 * from a DataSet table named by the layout's DataMember attribute. The constructor loads the
 * layout, then copies each row of that table into points of every series. It uses the layout's
 * SeriesDataMember as the argument column and each series' ValueDataMembers as value columns. Draw
 * sizes the chart in device pixels, scales its fonts by DPI/96, exports it as a BMP through a
 * memory stream and stretches it into the box; any exception is drawn as red text instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DevExpress.XtraCharts;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Data;
using System.Windows.Forms;

namespace AlveZa
{
    public class AlveZaChartControl : ChartControl
    {
        private Font ScaleFont(Font font, float Scale)
        {
            return new Font(font.Name, font.Size * Scale, font.Style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Called without an argument, this grows fonts sixfold. Series labels, titles, the legend
        /// and every readable Axis-typed property of the diagram get a new font; the axes are found
        /// by reflection over the diagram's runtime type.
        /// </summary>
        public void ScaleFont(float Scale = 6)
        {
            foreach (Series S in Series)
                S.Label.Font = ScaleFont(S.Label.Font, Scale);

            foreach (Title T in Titles)
                T.Font = ScaleFont(T.Font, Scale);

            Legend.Font = ScaleFont(Legend.Font, Scale);

            foreach (System.Reflection.PropertyInfo P in Diagram.GetType().GetProperties())
            {
                if (P.CanRead)
                {
                    object O = P.GetValue(Diagram, null);
                    if (O is Axis)
                    {
                        Axis A = O as Axis;
                        A.Title.Font = ScaleFont(A.Title.Font, Scale);
                        A.Label.Font = ScaleFont(A.Label.Font, Scale);
                    }
                }
            }            
        }

    }

    public class Chart
    {
        private AlveZaChartControl Control = new AlveZaChartControl();

        public Chart(Size size, Dictionary<string,string> Properties, DataSet Set)
        {
            Control.Size = size;
            Control.ForeColor = Color.Black;
            Control.BackColor = Color.White;

            // Value returns null when the Xml key is missing, and the UTF-8 encoding below then
            // throws.
            string Xml = ControlUtils.Value(Properties, "Xml");

            MemoryStream MS = new MemoryStream(Encoding.UTF8.GetBytes(Xml));
            Control.LoadFromStream(MS);

            // The data member is found by a text search for the first DataMember attribute rather
            // than by parsing; for DataMember="Sales" it yields Sales. With no such attribute the
            // constructor throws.
            int pos = Xml.IndexOf(" DataMember=\"");
            if (pos >= 0)
            {
                pos += " DataMember=\"".Length;
                string DataMember = Xml.Substring(pos, Xml.IndexOf("\"", pos) - pos);

                foreach (DataTable Table in Set.Tables)
                {
                    if (Table.TableName == DataMember)
                    {
                        // The layout's SeriesDataMember value names the argument column and is
                        // then cleared.
                        DataColumn ArgumentColumn = Table.Columns[Control.SeriesDataMember];
                        Control.SeriesDataMember = null;
                        
                        foreach (Series S in Control.Series)
                        {
                            // Column names are resolved in their listed order before
                            // ValueDataMembers is cleared.
                            DataColumn[] ValueColumns = new DataColumn[S.ValueDataMembers.Count];
                            for (int i = 0; i < S.ValueDataMembers.Count; i++)
                                ValueColumns[i] = Table.Columns[S.ValueDataMembers[i]];

                            S.ValueDataMembers.Clear();

                            object[] Values = new object[ValueColumns.Length];
                            foreach (DataRow Row in Table.Rows)
                            {
                                for (int i = 0; i < ValueColumns.Length; i++)
                                    Values[i] = Row[ValueColumns[i]];

                                // Each row adds one point per series, taking the argument from the
                                // argument column and the values in the series' value-column
                                // order.
                                S.Points.Add(new SeriesPoint(Row[ArgumentColumn],Values));
                            }
                        }
                        // Only the first table with the matching name is used; if none matches,
                        // the series get no points and no error is raised.
                        break;
                    }
                }
            }
            else throw new Exception("Chart must have a Data Member");
        }

        /// <summary>The engine's call: drawn through the Graphics overload on each surface of the canvas.</summary>
        internal static void Draw(RectangleF BoxF, DataSet Set, Dictionary<string, string> Properties, MixedGraphics g, float scaleFactor, FontHelper fontHelper)
        {
            g.DrawWith(BoxF, (box, graphics) => Draw(box, Set, Properties, graphics));
        }

        public static void Draw(RectangleF BoxF, DataSet Set, Dictionary<string, string> Properties, Graphics g)
        {
            try
            {
                Chart Cht = new Chart(new Size((int)(BoxF.Width*g.DpiX), (int)(BoxF.Height*g.DpiY)), Properties, Set);            
                using (Cht.Control)
                {
                    // The control is sized in device pixels, so fonts are enlarged by DPI/96 to
                    // keep their share of the box; at 192 DPI every font doubles.
                    Cht.Control.ScaleFont(g.DpiY / 96.0F);

                    MemoryStream MS = new MemoryStream();
                    Cht.Control.ExportToImage(MS, ImageFormat.Bmp);
                    // The stream is rewound so that Image.FromStream reads the bitmap from its
                    // start.
                    MS.Position = 0;

                    g.DrawImage(Image.FromStream(MS), BoxF);
                }
            }
            catch (Exception Ex)
            {
                // Errors from loading the layout, binding data or exporting are shown as 10-point
                // red Arial text inside the box rather than thrown.
                g.DrawString(Ex.Message, new Font("Arial", 10.0F), new SolidBrush(Color.Red), BoxF);
            }
        }
    }
}
