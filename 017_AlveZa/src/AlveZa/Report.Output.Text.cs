/*
 * Turns report sections into queued output items. WriteSectionsOfType picks which sections of a
 * kind print for a position, and WriteSection2 runs section triggers and conditions. WriteSection2
 * then measures controls through LayoutSection and LayoutControls, places the section with
 * ComputeSectionTop, and emits items through LayoutRows, which evaluates each control via
 * EvaluateAndFormat and WriteControl2. Page breaks go through BeginPage, which closes the old page
 * with FinishGroup and FinishPage and then writes header and transport-header sections of the data
 * item and its parents. Shared state includes currentY, pageNumber, the newPageRequested and
 * suppressTransportTotals flags, and each section's newPageBefore flag, which marks it as written
 * on the current page until BeginPage clears it. Measured heights live in each element's
 * PaddingLeft, filled by LayoutControls before LayoutRows and the write helpers read them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Security;
using System.Globalization;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.Dynamics.Nav.Types;
using System.Xml;

namespace AlveZa
  {
  public partial class Report
    {

    /// <summary>
    /// Evaluates an expression without throwing. On failure it records an error for the control,
    /// overwrites the caller's expression with a replacement string-table entry so callers holding
    /// it see the replacement instead of the failing text, and returns a placeholder entry as the
    /// value.
    /// </summary>
    private object EvaluateValue(string dataItemId, string sectionName, string controlId, ref string expression, Type type)
      {
      try
        {
        return EvaluateExpression(expression);
        }
      catch (Exception ex)
        {
        AddError(dataItemId, sectionName, controlId, StringTable.Get(1812804956), expression, ex.Message);
        expression = StringTable.Get(1812849253);
        return StringTable.Get(1812850071);
        }
      }

    /// <summary>
    /// Formats the expression with the given format and reports its value type through valueType.
    /// When formatting throws in silent mode, it swaps in a replacement expression and a default
    /// value type and returns an empty string with no error. Otherwise the error is recorded and a
    /// placeholder value is returned with a different replacement expression.
    /// </summary>
    private object EvaluateText(string dataItemId, string sectionName, string controlId, ref string expression, string format, bool silent, out string valueType)
      {
      try
        {
        return FormatValue(expression, out valueType, format);
        }
      catch (Exception ex)
        {
        if (silent)
          {
          expression = StringTable.Get(1812850051);
          valueType = StringTable.Get(1812795570);
          return string.Empty;
          }
        AddError(dataItemId, sectionName, controlId, StringTable.Get(1812804956), expression, ex.Message);
        expression = StringTable.Get(1812849253);
        valueType = StringTable.Get(1812795570);
        return StringTable.Get(1812850071);
        }
      }

    private void WriteControl2(string dataItemId, string sectionName, string controlId, string value, string text, string valueType, ControlProperties controlProperties, float width)
      {
      // Merge fields inside the value are resolved first, so every branch below sees the merged
      // text.
      value = ProcessMailMerge(dataItemId, sectionName, controlId, value);
      // One reserved control id bypasses layout entirely and sends the value straight to the
      // printer context as a line, if a context exists.
      if (controlId == StringTable.Get(1812850058))
        {
        if (Printer.Context != null)
          Printer.Context.WriteLine2(value);
        return;
        }

      // The element's ChartKind selects what gets queued; PaddingLeft carries the height computed
      // by LayoutControls.
      ReportElement element = FindDataItemField(dataItemId, sectionName, controlId);
      string kind = element.ChartKind;
      if (kind == StringTable.Get(1812803674))
        {
        WriteFieldContent(dataItemId, sectionName, element);
        }
      else if (kind == StringTable.Get(1812803630))
        {
        QueueItem(new tShape(controlId, element.PaddingLeft, width));
        }
      else if (kind == StringTable.Get(1812805263) || kind == StringTable.Get(1812805279))
        {
        // Builds one DataTable per data item that has row buffers. Each ColumnData becomes a
        // column whose values fill it top to bottom, so two buffers of three values each give two
        // columns and three rows. A column's type is taken from its last cell, falling back to
        // double when the column holds no values.
        var dataSet = new DataSet();
        foreach (DataItem dataItem in DataItems.Values)
          {
          if (dataItem.RowBuffers == null)
            continue;
          DataTable table = dataSet.Tables.Add(dataItem.DataItemId);
          // The array uses the first buffer's value count as the row count and the number of
          // buffers as the column count.
          var cells = new object[dataItem.RowBuffers[0].Values.Count, dataItem.RowBuffers.Count()];
          int columns = 0;
          int rows = 0;
          foreach (ColumnData column in dataItem.RowBuffers)
            {
            // rows is reset per column, so after the loop it holds the value count of the last
            // buffer, which bounds the rows copied below.
            rows = 0;
            Type columnType = typeof(double);
            foreach (object cell in column.Values)
              {
              cells[rows++, columns] = cell;
              columnType = cell.GetType();
              }
            columns++;
            table.Columns.Add(new DataColumn(column.FirstName, columnType));
            }
          for (int row = 0; row < rows; row++)
            {
            DataRow dataRow = table.NewRow();
            for (int col = 0; col < columns; col++)
              dataRow[col] = cells[row, col];
            table.Rows.Add(dataRow);
            }
          }
        QueueItem(new tDataSet(controlId, dataSet));
        }
      else
        {
        // With hideEmptyPages set, one value type is downgraded to the default type, which also
        // makes the text eligible for the mail-merge pass below.
        if (hideEmptyPages && valueType == StringTable.Get(1812805174))
          valueType = StringTable.Get(1812795570);
        // Text for tabular output is merged only for the default value type; other types keep the
        // encoded text built in EvaluateAndFormat.
        if (Printer.IsTabularOutput() && valueType == StringTable.Get(1812795570))
          text = ProcessMailMerge(dataItemId, sectionName, controlId, text);
        var textItem = new tText(controlId, value, text, valueType, controlProperties, element.PaddingLeft);
        QueueItem(textItem);
        Debug.WriteControl3(controlId, value, valueType);
        }
      }

    /// <summary>
    /// Queues an image item sized by the element's computed PaddingLeft; resize is true when the
    /// image came from an evaluated expression and false for the element's own stored image.
    /// </summary>
    private void WriteImage(string dataItemId, string sectionName, string controlId, ImageBytes image, bool resize)
      {
      ReportElement element = FindDataItemField(dataItemId, sectionName, controlId);
      var imageItem = new tImage(controlId, image, element.PaddingLeft, resize);
      QueueItem(imageItem);
      Debug.WriteControl3(controlId, StringTable.Get(1812850091), null);
      }

    /// <summary>
    /// Queues an item for the element's base64 image carrying only the control id and its computed
    /// height.
    /// </summary>
    private void WriteEmbeddedImage(string dataItemId, string sectionName, string controlId)
      {
      ReportElement element = FindDataItemField(dataItemId, sectionName, controlId);
      var imageItem = new tEmbeddedImage(controlId, element.PaddingLeft);
      QueueItem(imageItem);
      Debug.WriteControl3(controlId, StringTable.Get(1812850133), null);
      }

    /// <summary>
    /// Evaluates the optional properties expression first, because a FormatString in the resulting
    /// ControlProperties overrides the format argument. A failing properties expression leaves
    /// controlProperties null, so the plain format is used, and it is reported only when not
    /// silent.
    /// </summary>
    private object EvaluateFormatted(string dataItemId, string sectionName, string controlId, ref string expression, string format, string propertiesExpression, bool silent, out string valueType, out ControlProperties controlProperties)
      {
      controlProperties = null;
      if (propertiesExpression != null)
        {
        try
          {
          controlProperties = GetControlProperties(propertiesExpression);
          }
        catch (Exception ex)
          {
          if (!silent)
            AddError(dataItemId, sectionName, controlId, StringTable.Get(1812804125), propertiesExpression, ex.Message);
          }
        }
      return EvaluateText(dataItemId, sectionName, controlId, ref expression, controlProperties?.FormatString ?? format, silent, out valueType);
      }

    /// <summary>
    /// Evaluates a control, builds the encoded element text used by tabular output and preview, and
    /// queues the control. A null value becomes an empty string, and the caller receives that value
    /// even when queuing fails.
    /// </summary>
    private object EvaluateAndFormat(string dataItemId, string sectionName, string controlId, ref string expression, string format, string propertiesExpression, bool silent, out string valueType, out ControlProperties controlProperties)
      {
      object value = EvaluateFormatted(dataItemId, sectionName, controlId, ref expression, format, propertiesExpression, silent, out valueType, out controlProperties);
      if (value == null)
        value = string.Empty;
      try
        {
        string elementValue;
        // Outside tabular output and preview the encoded text is not needed and stays empty.
        if (Printer.IsTabularOutput() || Printer.Preview)
          {
          if (valueType == StringTable.Get(1812795421))
            {
            elementValue = value is string ? (string)value : string.Empty;
            }
          else if (valueType == StringTable.Get(1812795583) || valueType == StringTable.Get(1812805155))
            {
            // The expression is evaluated again here, twice, to get the raw DateTime next to the
            // formatted value. The parts are joined as raw value, separator, formatted value, type
            // marker and the properties' string form. A null raw value gives empty text.
            if (EvaluateExpression(expression) != null)
              elementValue = ((DateTime)EvaluateExpression(expression)).ToString(StringTable.Get(1812855187)) + StringTable.Get(1812805356) + value.ToString() + StringTable.Get(1812795583) + controlProperties;
            else
              elementValue = string.Empty;
            }
          else if (valueType == StringTable.Get(1812795587))
            {
            // The raw number is evaluated again and coerced to decimal so the encoded text carries
            // a culture-independent number. A double infinity or NaN becomes 0, other types go
            // through Convert.ChangeType, and a double 1.5 ends up as "1.5".
            var decimalValue = EvaluateExpression(expression);

            if (!(decimalValue is decimal))
              {
              if (decimalValue is double && (Double.IsInfinity((double)decimalValue) || Double.IsNaN((double)decimalValue)))
                decimalValue = decimal.Zero;
              else
                decimalValue = Convert.ChangeType(decimalValue, typeof(decimal));
              }

            var formatedValue1 = ((decimal)decimalValue).ToString(CultureInfo.InvariantCulture);

            elementValue = formatedValue1 + StringTable.Get(1812805356) + value.ToString() + StringTable.Get(1812795587) + controlProperties;
            }
          else
            elementValue = value.ToString();
          }
        else
          elementValue = string.Empty;

        // Image values go to WriteImage with resizing. Everything else goes to WriteControl2 as
        // text with zero width, so the special-width shape case there never applies from here.
        if (value is ImageBytes)
          WriteImage(dataItemId, sectionName, controlId, (ImageBytes)value, true);
        else
          WriteControl2(dataItemId, sectionName, controlId, value.ToString(), elementValue, valueType, controlProperties, 0.0f);
        }
      catch (Exception ex)
        {
        // Any exception while encoding or queuing, including a failed DateTime cast or decimal
        // conversion, is reported only when not silent.
        if (!silent)
          AddError(dataItemId, sectionName, controlId, StringTable.Get(1812804311), expression, ex.Message);
        }
      return value;
      }

    /// <summary>
    /// Evaluates a visibility condition held in expression and returns a bool result directly. A
    /// non-bool result or an exception returns false in silent mode. Otherwise the error is
    /// recorded, the expression is cleared to null and true is returned, so the element shows and
    /// callers that test the expression for null stop evaluating it on later passes.
    /// </summary>
    private bool TryEvaluateBoolean(ref string expression, string dataItemId, string sectionName, bool silent, string controlId)
      {
      string message;
      try
        {
        object result = EvaluateCondition(expression);
        if (result is bool)
          return (bool)result;
        message = StringTable.Get(1812850127);
        }
      catch (Exception ex)
        {
        message = ex.Message;
        }
      if (silent)
        return false;
      AddError(dataItemId, sectionName, controlId, StringTable.Get(1812804311), expression, message);
      expression = null;
      return true;
      }

    /// <summary>
    /// Writes the element's stored image and, independently, its base64 image: an element with both
    /// queues two items, and one with neither queues nothing.
    /// </summary>
    private void WriteFieldContent(string dataItemId, string sectionName, ReportElement element)
      {
      if (element.LoadImageBytes() != null)
        WriteImage(dataItemId, sectionName, element.Id, element.LoadImageBytes(), false);
      if (element.ImageBase64 != null)
        WriteEmbeddedImage(dataItemId, sectionName, element.Id);
      }

    /// <summary>
    /// Replaces mail-merge fields in rich text with formatted values. GetTextType may rewrite text
    /// through ref and decides the delimiter pair. With delimiters S and E, "ab S x E cd" becomes
    /// "ab " plus the formatted value of x plus " cd".
    /// </summary>
    private string ProcessMailMerge(string dataItemId, string sectionName, string controlId, string text)
      {
      RichText.TextType textType = RichText.GetTextType(ref text);
      if (textType != RichText.TextType.None)
        {
        string startDelimiter, endDelimiter;
        RichText.GetMailMergeDelimiters(textType, out startDelimiter, out endDelimiter);
        var result = new StringBuilder();
        int position = 0;
        int start;
        // The search requires a start index greater than zero, so a start delimiter at the very
        // beginning of the text is not treated as a field.
        while ((start = text.IndexOf(startDelimiter, position)) > 0)
          {
          result.Append(text, position, start - position);
          start += startDelimiter.Length;
          int end = text.IndexOf(endDelimiter, start);
          // Without an end delimiter, the start delimiter is dropped and scanning resumes just
          // after it, leaving the following text to be copied as ordinary text.
          if (end != -1)
            {
            // The field name is HTML-decoded before formatting. A failing field is reported and
            // replaced by a placeholder while the rest of the text still merges.
            string field = text.Substring(start, end - start);
            try
              {
              string fieldType;
              result.Append(FormatValue(HttpUtility.HtmlDecode(field), out fieldType, null));
              }
            catch (Exception ex)
              {
              AddError(dataItemId, sectionName, controlId, StringTable.Get(1812850159), field, ex.Message);
              result.Append(StringTable.Get(1812850071));
              }
            position = end + endDelimiter.Length;
            }
          else
            position = start;
          }
        // position stays 0 only when no field was found; the builder is then discarded and text is
        // returned as GetTextType left it.
        if (position != 0)
          {
          result.Append(text, position, text.Length - position);
          text = result.ToString();
          }
        }
      return text;
      }

    /// <summary>
    /// Attempts to find the caption of the specified element
    /// </summary>
    internal string GetCaption2(ReportElement di)
      {
      // Only textbox elements with a label have a caption; a null caption becomes an empty string.
      if (di.ChartKind == "textbox" && di.Label != null)
        {
        return di.Label.Caption(GetCurrentReportId(), GetCurrentPageCount()) ?? string.Empty;
        }
      return string.Empty;
      }

    /// <summary>
    /// Measures controls recursively, stores each one's height in PaddingLeft and returns the
    /// lowest bottom edge (Top2 plus PaddingLeft) among them. index prefers Lines over Children;
    /// otherwise Rows are preferred over Children. maxHeight caps how far a growing control may
    /// extend.
    /// </summary>
    private float LayoutControls(string dataItemId, string sectionName, List<ReportElement> di, bool index, bool silent, float maxHeight)
      {
      float totalHeight = 0;
      foreach (ReportElement t in di)
        {
        // Elements with IsEnabled set are skipped here and keep their existing PaddingLeft, which
        // LayoutSection sets for top-level ones. Only hidden elements without IsEnabled are given
        // zero height.
        bool visible = t.Visible2 && !t.IsEnabled;
        if (visible && t.Caption2 != null)
          visible = TryEvaluateBoolean(ref t.Caption2, dataItemId, sectionName, silent, t.GetFormattedValue());
        if (!visible)
          {
          if (!t.IsEnabled)
            t.PaddingLeft = 0;
          continue;
          }

        List<ReportElement> col;
        if (index && t.Lines != null)
          col = t.Lines;
        else if (!index && t.Rows != null)
          col = t.Rows;
        else
          col = t.Children;
        if (col == null)
          {
          // Only locked leaves are measured for their content; others keep their design height
          // Height2.
          if (t.IsLocked)
            {
            object value;
            string valueType;
            ControlProperties controlProperties;
            if (t.IsUnnamed())
              {
              // Unnamed leaves have no expression. Image kinds use the decoded base64 image or the
              // stored bytes, and others use their label caption, always with the default value
              // type and no properties.
              if (t.ChartKind == StringTable.Get(1812803674))
                {
                if (t.ImageBase64 != null)
                  value = Image.FromStream(new MemoryStream(Convert.FromBase64String(t.ImageBase64)));
                else
                  value = t.LoadImageBytes();
                }
              else
                value = GetCaption2(t);
              valueType = StringTable.Get(1812795570);
              controlProperties = null;
              }
            else
              {
              // Named leaves are evaluated through their ElementName expression; passing it by ref
              // lets a failure replace it for later passes.
              value = EvaluateFormatted(dataItemId, sectionName, t.GetFormattedValue(), ref t.ElementName, t.Format2, t.Name2, silent, out valueType, out controlProperties);
              }

            if (value is string)
              value = ProcessMailMerge(dataItemId, sectionName, t.GetFormattedValue(), value as string);

            float extraHeight = t.MeasureContentHeight(Printer, value, valueType, controlProperties);
            // The growth is clamped so the control's bottom stays within maxHeight. For example,
            // Top2 10, Height2 5, growth 20 and maxHeight 30 clamp the growth to 15, giving
            // PaddingLeft 20.
            if (t.Top2 + t.Height2 + extraHeight > maxHeight)
              extraHeight = maxHeight - (t.Top2 + t.Height2);
            t.PaddingLeft = t.Height2 + extraHeight;
            }
          else
            t.PaddingLeft = t.Height2;
          if (t.Top2 + t.PaddingLeft > totalHeight)
            totalHeight = t.Top2 + t.PaddingLeft;
          }
        else
          {
          float subTotalHeight = LayoutControls(dataItemId, sectionName, col, index, silent, maxHeight);
          var elementType = t.ChartKind;
          // For this container kind, every child and the container itself get one shared height:
          // the measured bottom minus the container's top. Siblings in the row therefore end
          // level.
          if (elementType == StringTable.Get(1812849950))
            {
            float height = subTotalHeight - t.Top2;
            foreach (ReportElement d in col)
              d.PaddingLeft = height;
            t.PaddingLeft = height;
            if (subTotalHeight > totalHeight)
              totalHeight = subTotalHeight;
            }
          else
            {
            // For this container kind the children are stacked, so its height is the sum of
            // theirs; children of 10 and 15 give 25. Containers of other kinds leave their own
            // height and totalHeight unchanged.
            if (elementType == StringTable.Get(1812849924))
              {
              t.PaddingLeft = 0;
              foreach (ReportElement d in col)
                t.PaddingLeft += d.PaddingLeft;
              if ((t.Top2 + t.PaddingLeft) > totalHeight)
                totalHeight = t.Top2 + t.PaddingLeft;
              }
            }
          }
        }
      return totalHeight;
      }

    /// <summary>
    /// Returns the height the section will use. Sections with hasHeader, canShrink or hideEmpty are
    /// measured. For the first two, enabled elements are stretched by the difference between the
    /// measured height and leftOffset: leftOffset 40, measured 55 and Height2 10 give an element
    /// 25. A hideEmpty-only section is measured for its effect on element heights but still reports
    /// leftOffset.
    /// </summary>
    private float LayoutSection(string dataItemId, ReportSection s, bool index, bool silent, float maxHeight)
      {
      if (s.hasHeader || s.canShrink || s.hideEmpty)
        {
        float height = LayoutControls(dataItemId, s.SectionName, s.dataFieldList, index, silent, maxHeight);
        if (s.hasHeader || s.canShrink)
          {
          foreach (ReportElement t in s.dataFieldList)
            {
            if (t.IsEnabled)
              t.PaddingLeft = t.Height2 + height - s.leftOffset;
            }
          return height;
          }
        }
      return s.leftOffset;
      }

    /// <summary>
    /// Emits output items for controls, descending by the same Lines, Rows or Children choice as
    /// LayoutControls and reading the heights it stored. Nested calls pass width 0, so only
    /// top-level special-width shapes get the caller's width. Returns the sum of row offsets queued
    /// at this level.
    /// </summary>
    private float LayoutRows(string dataItemId, string sectionName, List<ReportElement> di, bool index, float width, bool silent)
      {
      float rowOffset = 0;
      foreach (ReportElement t in di)
        {
        // Visibility here ignores IsEnabled. A failed condition follows TryEvaluateBoolean,
        // showing the element unless silent.
        bool visible = t.Visible2;
        if (visible && t.Caption2 != null)
          visible = TryEvaluateBoolean(ref t.Caption2, dataItemId, sectionName, silent, t.GetFormattedValue());
        if (visible)
          {
          List<ReportElement> col;
          if (index && t.Lines != null)
            col = t.Lines;
          else if (!index && t.Rows != null)
            col = t.Rows;
          else
            col = t.Children;
          if (col == null)
            {
            object value;
            string elementType = StringTable.Get(1812795570);
            ControlProperties controlProperties = null;

            if (t.IsUnnamed())
              {
              if (t.ChartKind == StringTable.Get(1812803674))
                {
                // Image-kind unnamed leaves queue their images here; the value read next is not
                // written again.
                WriteFieldContent(dataItemId, sectionName, t);
                value = t.LoadImageBytes();
                }
              else
                {
                value = GetCaption2(t);
                // A shape at top zero receives the full width offset when its format matches one
                // entry, or another entry with borders that neither equal nor contain specific
                // values. Other captions are written with zero width.
                var widthSpecial =
                  t.ChartKind == StringTable.Get(1812803630)
                  && t.Top2 == 0
                  && (t.FormatString2 == StringTable.Get(1812805460)
                      || (t.FormatString2 == StringTable.Get(1812805398)
                          && t.BorderSides != StringTable.Get(1812804492)
                          && !t.BorderSides.Contains(StringTable.Get(1812804774))));

                WriteControl2(dataItemId, sectionName, t.Id, value as string, value as string,
                  StringTable.Get(1812795570), null, widthSpecial ? width : 0.0f);
                }
              }
            else
              {
              // When Format2 is null, the format falls back to a value the backend looks up by
              // RepeatCount.
              value = EvaluateAndFormat(dataItemId, sectionName, t.Id, ref t.ElementName,
                t.Format2 ?? Backend.LookupValue(dataItemId, t.RepeatCount), t.Name2,
                silent, out elementType, out controlProperties);
              }
            }
          else
            {
            // An auto-fit marker is queued before the children when this container kind carries a
            // specific condition value.
            if (t.ChartKind == StringTable.Get(1812849950) && t.Condition == StringTable.Get(1812804508))
              QueueItem(new tAutoFit(t.Id));
            var offset = LayoutRows(dataItemId, sectionName, col, index, 0f, silent);
            var kind = t.ChartKind;
            // Each row of this kind pushes the following rows down by its computed height, both in
            // the queued items and in the returned total.
            if (kind == StringTable.Get(1812849950))
              {
              rowOffset += t.PaddingLeft;
              QueueItem(new tRowOffset(t.PaddingLeft));
              }
            else if (kind == StringTable.Get(1812849924))
              {
              // For this kind the offset accumulated by its children is undone, so the next item
              // starts where this container started.
              QueueItem(new tRowOffset(-offset));
              }
            else if (kind == StringTable.Get(1812849968))
              {
              // A group container's own expression is evaluated and queued after its children,
              // with a null expression treated as empty.
              if (t.ElementName == null)
                t.ElementName = string.Empty;
              string groupType;
              ControlProperties groupProperties;
              EvaluateAndFormat(dataItemId, sectionName, t.Id, ref t.ElementName,
                t.Format2 ?? Backend.LookupValue(dataItemId, t.RepeatCount), t.Name2,
                silent, out groupType, out groupProperties);
              }
            }
          }
        else if (t.ChartKind != StringTable.Get(1812803630))
          {
          // A hidden element, except the shape kind, still queues an empty text item with its
          // height so positions in the output stay aligned.
          QueueItem(new tText(t.Id, string.Empty, string.Empty, StringTable.Get(1812795570), null, t.PaddingLeft));
          }
        }
      return rowOffset;
      }

    /// <summary>
    /// Chooses the y position for a section and may start a new page first. A pending NewPage
    /// request wins. A section with isPrinted outside tabular output is anchored above the page
    /// end, less its bottomOffset and the parent's footer height. It breaks the page only when not
    /// isVisible and that spot is already above currentY. Otherwise the page breaks when less than
    /// height remains, with 0.01 absorbing float rounding. Output is set to true.
    /// </summary>
    private double ComputeSectionTop(DataItem di, ReportSection s, WhereEnum where, float height)
      {
      double top;
      if (newPageRequested)
        {
        newPageRequested = false;
        // BeginPage writes the new page's headers and moves currentY below them.
        BeginPage(di, false);
        top = currentY;
        }
      else if (s.isPrinted && !Printer.IsTabularOutput())
        {
        top = Printer.End() - s.bottomOffset - (di.Parent == null ? 0f : di.Parent.FooterHeight);
        if (!s.isVisible && top < currentY - 0.01f)
          {
          BeginPage(di, false);
          top = currentY;
          }
        }
      else if (Printer.SpaceLeft(currentY) < height - 0.01f)
        {
        BeginPage(di, false);
        top = currentY;
        }
      else
        {
        top = currentY;
        }
      Output = true;
      return top;
      }

    /// <summary>
    /// Subscribers are kept in multicast delegate fields. OnWrite and then OnPreSection fire before
    /// section code and conditions, and OnPostSection fires after placement whether or not the
    /// section prints.
    /// </summary>
    public event OnWriteEventHandler OnWrite
      {
      add
        {
        onWriteHandlers += value;
        }
      remove
        {
        onWriteHandlers -= value;
        }
      }

    public event OnWriteEventHandler OnPreSection
      {
      add
        {
        onPreSectionHandlers += value;
        }
      remove
        {
        onPreSectionHandlers -= value;
        }
      }

    public event OnWriteEventHandler OnPostSection
      {
      add
        {
        onPostSectionHandlers += value;
        }
      remove
        {
        onPostSectionHandlers -= value;
        }
      }

    /// <summary>
    /// Writes one section. Handlers and section code run, and group and condition filters may
    /// switch Output off. The section is then measured, placed, emitted between start and end
    /// items, and currentY is advanced. Parent footers follow when printParentFooters is set.
    /// </summary>
    private void WriteSection2(DataItem di, ReportSection s, WhereEnum where)
      {
      // newPageBefore is captured before anything can change it; see the layout check further
      // down.
      bool reuse = s.newPageBefore;

      Output = true;

      Debug.WriteSectionStart(di.DataItemId, s.SectionName);

      if (onWriteHandlers != null)
        onWriteHandlers(di.DataItemId, s.SectionName);

      if (onPreSectionHandlers != null)
        onPreSectionHandlers(di.DataItemId, s.SectionName);

      if (s.sectionCaption != null)
        ExecuteCode(s.sectionCaption, null);

      // A section tied to a group field prints only while WriteGroupHeaders has made that field
      // active.
      if (s.sectionIndex != 0 && activeGroupTotalField != s.sectionIndex)
        {
        Output = false;
        }

      if (Output && s.sectionFooterText != null)
        {
        // printOnServer doubles as the silent flag for evaluation errors in this section.
        Output = TryEvaluateBoolean(ref s.sectionFooterText, di.DataItemId,
          s.SectionName, s.printOnServer,
          null);
        }

      // This first placement uses the design height and can trigger a page break before layout.
      if (Output)
        ComputeSectionTop(di, s, where, s.sectionHeight);

      onPostSectionHandlers?.Invoke(di.DataItemId, s.SectionName);

      if (Output)
        {
        // Layout is skipped only when the flag was clear on entry and became set during the steps
        // above. That happens, for instance, when a page break started here wrote this same
        // section through WriteSectionsOfType.
        if (reuse || !s.newPageBefore)
          {
          double previousY = currentY;
          // index is true when ColumnCount is even, for example 0 or 2, selecting Lines; odd
          // counts select Rows.
          bool index = (di.ColumnCount + 1) % 2 == 1;
          // A section with hasHeader may grow to the usable page height minus the data item's
          // footer height and rightOffset; other sections are capped at their design height
          // leftOffset.
          float maxHeight = s.hasHeader
            ? Printer.GetEffectiveHeight() - Printer.TopMargin - Printer.BottomMargin - di.FooterHeight - s.rightOffset
            : s.leftOffset;
          float height = LayoutSection(di.DataItemId, s, index, s.printOnServer, maxHeight);
          // The second placement uses the measured size, sectionHeight minus leftOffset plus the
          // measured height, so a grown section may move to a new page.
          double top = ComputeSectionTop(di, s, where, s.sectionHeight - s.leftOffset + height);
          // The gap between the placed top and the old currentY is passed to LayoutRows as the
          // width for special shapes.
          float offset = top > currentY ? Convert.ToSingle(top - currentY) : 0f;
          currentY = top;
          // A zero position before or after placement means a page has just begun, so the
          // watermark is flushed and a new-page item is queued ahead of the section.
          if (currentY == 0d || previousY == 0d)
            {
            FlushWatermark(true);
            QueueItem(new tNewPage(di.DataItemId, pageNumber, Printer.Landscape, false));
            }
          // After moving, a hasHeader section that no longer fits above the footer is measured
          // again against the remaining space.
          if (s.hasHeader && currentY != previousY && Printer.SpaceLeft(currentY) - di.FooterHeight < height)
            height = LayoutSection(di.DataItemId, s, index, s.printOnServer, (float)Printer.SpaceLeft(currentY) - di.FooterHeight);
          QueueItem(new tStartSection(di.DataItemId, di.Parent == null ? null : di.Parent.DataItemId, s.SectionName, currentY, where, height));
          LayoutRows(di.DataItemId, s.SectionName, s.dataFieldList, index, offset, s.printOnServer);
          // currentY advances by the measured height only when a hasHeader section grew or a
          // canShrink section shrank. For example, leftOffset 40 with canShrink and a measured 25
          // advances 25, while a section without hasHeader measuring 55 advances 40.
          currentY += (s.hasHeader && height > s.leftOffset) || (s.canShrink && height < s.leftOffset) ? height : s.leftOffset;
          QueueItem(new tEndSection(currentY));
          // The data item and all its parents are marked visible, which enables the parent-footer
          // step below.
          di.IsVisible = true;
          for (var ddi = di.Parent; ddi != null; ddi = ddi.Parent)
            ddi.IsVisible = true;
          }
        }
        if (!Printer.IsTabularOutput() && s.printParentFooters && di.IsVisible)
        {
          for (var ddi = di.Parent; ddi != null; ddi = ddi.Parent)
          {
            WriteSectionsOfType(ddi, ReportSection.SectionType.TransFooter, WhereEnum.Default);
            WriteSectionsOfType(ddi, ReportSection.SectionType.Footer, WhereEnum.Default);
          }
        }
      Debug.WriteOutputSection(Output, Convert.ToSingle(currentY));

      // A page-number change made by section code is consumed here, so FinishPage resumes
      // incrementing on later pages.
      pageNoChanged = false;
      }

    /// <summary>
    /// Writes group headers for each pending grouping field, first in, first out. Each field is
    /// made active so WriteSection2 prints only that group's sections, and is removed afterwards. A
    /// page break precedes each group when NewPagePerGroup is set and ColumnCount is above zero.
    /// </summary>
    private void WriteGroupHeaders(string dataItemId)
      {
      DataItem di = DataItems[dataItemId];
      while (di.TotalsCausers.Count > 0)
        {
        if (di.NewPagePerGroup && di.ColumnCount > 0)
          BeginPage(di, false);
        activeGroupTotalField = di.TotalsCausers[0];
        currentGroupValue = Backend.FormatValue(dataItemId, activeGroupTotalField);
        WriteSectionsOfType(di, ReportSection.SectionType.GroupHeader, WhereEnum.Default);
        activeGroupTotalField = 0;
        di.TotalsCausers.RemoveAt(0);
        }
      }

    /// <summary>
    /// Sums the leftOffset of the data item's group footer sections; the sum is zero when there are
    /// none.
    /// </summary>
    private float GetGroupFooterHeight(string dataItemId)
      {
      DataItem di = GetDataItem(dataItemId);
      float height = 0f;
      foreach (ReportSection s in di.Sections)
        {
        if (s.SectionKind == ReportSection.SectionType.GroupFooter)
          height += s.leftOffset;
        }
      return height;
      }

    /// <summary>
    /// Default resolves to Middle once ColumnCount is above zero, else to First.
    /// </summary>
    private void WriteSectionsOfType(DataItem di, ReportSection.SectionType type, WhereEnum where)
      {
      if (where == WhereEnum.Default)
        where = di.ColumnCount > 0 ? WhereEnum.Middle : WhereEnum.First;

      foreach (ReportSection s in di.Sections.Where(x => x.SectionKind == type))
        {
        bool print = false;
        // A section with isVisible always prints. Otherwise Middle excludes header and footer
        // sections, First excludes footers and Last excludes headers, so a footer section without
        // isVisible prints only for Last.
        if (s.isVisible)
          {
          print = true;
          }
        else
          {
          switch (where)
            {
            case WhereEnum.Middle:
              print = s.SectionKind != ReportSection.SectionType.Header && s.SectionKind != ReportSection.SectionType.Footer;
              break;
            case WhereEnum.First:
              print = s.SectionKind != ReportSection.SectionType.Footer;
              break;
            case WhereEnum.Last:
              print = s.SectionKind != ReportSection.SectionType.Header;
              break;
            }
          }
        // keepTogether sections print once per page: newPageBefore is set after writing and only
        // BeginPage clears it.
        if (print && (!s.keepTogether || !s.newPageBefore))
          {
          WriteSection2(di, s, where);
          s.newPageBefore = true;
          }
        }
      }

    /// <summary>
    /// Closes the page only if something was written on it. It records currentY in MarginScale,
    /// applies the watermark unless this is the last page, resets currentY, queues the trial notice
    /// when needed and advances the page number. If section code already changed the page number,
    /// that flag is consumed instead of incrementing. The last page also gets a final new-page item
    /// marked as last.
    /// </summary>
    private void FinishPage(DataItem di, bool isLast)
      {
      if (currentY != 0)
        {
        Printer.MarginScale = currentY;

        if (!isLast)
          ApplyWatermark(watermark);

        currentY = 0;
        if (TrialMode || IsOsUnsupported() || HasExpiryWarning())
          {
          QueueItem(new tTrialMode(TrialMode, IsOsUnsupported(), GetOsMessage(),
            HasExpiryWarning(), GetExpiryMessage(), GetExpiryCaption(), GetExpiryDetail()));
          }

        if (pageNoChanged)
          pageNoChanged = false;
        else
          pageNumber++;

        if (isLast)
          QueueItem(new tNewPage(di.DataItemId, pageNumber, Printer.Landscape, isLast));
        }
      }

    /// <summary>
    /// Closes the final page using the last data item, then sets the first, last and other paper
    /// sources from the backend with selectors 1, -1 and 0.
    /// </summary>
    private void SetPaperSources()
      {
      FinishPage(DataItems.Values.ElementAt(DataItems.Count - 1), true);
      Printer.PaperSource(
          Backend.GetFirstPaperSource(),
          1);

      Printer.PaperSource(
          Backend.GetLastPaperSource(),
          (-1));

      Printer.PaperSource(
          Backend.GetOtherPaperSource(), (0));
      }

    /// <summary>
    /// Does nothing while nothing has been written on the current page.
    /// Otherwise the next written section will be put on a new page.
    /// </summary>
    public void NewPage()
      {
      // The request is consumed by ComputeSectionTop before the next section is placed.
      if (this.currentY != 0)
        {

        this.newPageRequested = true;
        }
      }

    /// <summary>
    /// Same as NewPage except it wont print transport totals on new page event
    /// </summary>
    public void NewPageWithoutTransportTotals()
      {
      // The flag makes FinishGroup skip transport footers and BeginPage skip transport headers;
      // BeginPage clears it afterwards.
      this.suppressTransportTotals = true;
      NewPage();
      }

    /// <summary>
    /// Writes group total calculation lines
    /// </summary>
    private void WriteGroupTotal2(DataItem di, int type)
      {
      // Totals run from the outermost parent down. A type of 0 becomes -3 for parents, and other
      // types pass through unchanged.
      if (di.Parent != null)
        WriteGroupTotal2(di.Parent, type == 0 ? -3 : type);

      totalsDelegate?.Invoke(di.DataItemId, StringTable.Get(1812799107), type);
      }

    /// <summary>
    /// Writes parent sections regardless of whether this dataitems
    /// sections are written or not.
    /// </summary>
    private void WriteSectionIfAny(DataItem di, ReportSection.SectionType type, WhereEnum where, bool isHeaderRecord)
      {

      // For non-footer types the parents' sections are written first, top down. For footer types
      // this item's sections come first and then the parents', bottom up. Calls for parents always
      // use Middle and mark the record as a header record.
      var type2 = type;

      if (di.Parent != null)
        {
        if (
            (type2 != ReportSection.SectionType.TransFooter)
            && (type2 != ReportSection.SectionType.Footer))
          WriteSectionIfAny(di.Parent, type2, WhereEnum.Middle, true);
        }

      // Transport headers and footers are written only once ColumnCount is above zero; other types
      // are always considered.
      if (di.ColumnCount > 0 || ((type2 != ReportSection.SectionType.TransFooter) && (type2 != ReportSection.SectionType.TransHeader)))
      {
        if (di.Sections.Exists(
            delegate (ReportSection match)
                {
                    if (match.SectionKind != type2)
                        return false;
                    return true;
                }) == true)
        {

            // Only when this data item has a section of the requested type, totals are raised
            // before the sections (type -3 for header records, else 0) and with -1 after them.
            WriteGroupTotal2(di, isHeaderRecord ? -3 : 0);

            WriteSectionsOfType(di, type2, where); // output that particular type of parent section


            WriteGroupTotal2(di, -1);
        }
      }

        if (di.Parent != null)
          {
          if ((type2 == ReportSection.SectionType.TransFooter)
              || (type2 == ReportSection.SectionType.Footer))
            {
            WriteSectionIfAny(di.Parent, type2, WhereEnum.Middle, true);
            }
          }
        }

    /// <summary>
    /// Writes calcgroup trigger events for parent dataitem records
    /// </summary>
    private void RaiseTotalsEvents(DataItem di)
      {
      // Events are raised from the root data item down to this one.
      if (di.Parent != null)
        RaiseTotalsEvents(di.Parent);

      totalsDelegate?.Invoke(di.DataItemId, StringTable.Get(1812799125), 0);
      }

    /// <summary>
    /// Closes the current group and page. Totals events are raised first. If the page has content,
    /// or a header record needs its footer total, transport footers are written (unless suppressed
    /// or for header records), followed by footers, using Last for header records. FinishPage runs
    /// in every case.
    /// </summary>
    private void FinishGroup(DataItem di, bool isHeaderRecord)
      {
      RaiseTotalsEvents(di);
      if (currentY != 0 || (isHeaderRecord && di.HasFooterTotal))
        {
        // Writing footers resets pageNoChanged through WriteSection2, so a pending change is saved
        // here and restored afterwards.
        bool oldPageNoChanged = pageNoChanged;
        if (!suppressTransportTotals)
          {
          if (!isHeaderRecord)
            {
            WriteSectionIfAny(
                di,
                ReportSection.SectionType.TransFooter,
                WhereEnum.Middle, false);
            }
          }

        WriteSectionIfAny(di, ReportSection.SectionType.Footer, (isHeaderRecord ? WhereEnum.Last : WhereEnum.Middle), false);

        if (oldPageNoChanged)
          pageNoChanged = oldPageNoChanged;
        }

      FinishPage(di, false);
      }

    /// <summary>
    /// isWritingHeader guards against reentry, since writing headers places sections through
    /// ComputeSectionTop, which can call back here. Tabular output gets no page breaks unless force
    /// is set.
    /// </summary>
    private void BeginPage(DataItem di, bool force)
      {
      if (!isWritingHeader)
        {
        if (!Printer.IsTabularOutput() || force)
          {
          isWritingHeader = true;

          // The old page is closed with its footers before every section's newPageBefore flag is
          // cleared and the new page's headers are written.
          FinishGroup(di, false);

          FlushWatermark(false);

          foreach (DataItem t in DataItems.Values)
            foreach (ReportSection s in t.Sections)
              s.newPageBefore = false;

          WriteSectionIfAny(
            di,
            ReportSection.SectionType.Header, WhereEnum.Middle, false);
          if (!suppressTransportTotals)
          {
            WriteSectionIfAny(
              di,
              ReportSection.SectionType.TransHeader, WhereEnum.Middle, false);
          }

          suppressTransportTotals = false;
          isWritingHeader = false;
          }
        }
      }

    /// <summary>
    /// Writes one group total per key field index the backend selects; data items without
    /// KeyFieldNos write nothing.
    /// </summary>
    private void WriteGroupTotals(DataItem di)
      {
      if (di.KeyFieldNos != null)
        {
        foreach (int t in Backend.SelectIndexes(di.DataItemId, di.KeyFieldNos))
          {
          WriteGroupTotal(di, t);
          }
        Debug.WriteGroupTotalDefault(di.DataItemId);
        }
      }

    /// <summary>
    /// With a totals delegate, a header record resets running totals, while other records fire the
    /// delegate first. Totals are then linked and written, and a -2 event is raised. Without a
    /// delegate only the group totals are written.
    /// </summary>
    private void EndGroup(DataItem di, bool isHeaderRecord)
      {
      if (totalsDelegate != null)
        {
        if (isHeaderRecord)
          {
          di.ResetRunningTotals();
          }
        else
          {
          totalsDelegate(di.DataItemId, StringTable.Get(1812799125), 0);
          }
        di.LinkTotals();
        WriteGroupTotals(di);
        RaiseTotalsEvent(di, (-2));
        return;
        }
      WriteGroupTotals(di);
      }

    /// <summary>
    /// Returns null when the attribute is absent.
    /// </summary>
    private string GetAttributeValue(XmlNode node, string name)
      {
      var item = node.Attributes.GetNamedItem(name);
      if (item != null)
        return item.Value;
      else
        return null;
      }

    /// <summary>
    /// Treats the parsed number as inches and returns millimetres, so 2 becomes 50.8. A missing
    /// attribute throws on the Value access.
    /// </summary>
    private float GetAttributeMillimeters(XmlNode node, string attributeName, string version)
      {
      return Utils.ParseFloat(attributeName, node.Attributes.GetNamedItem(attributeName).Value, version) * 25.4f;
      }

    /// <summary>
    /// With a non-empty member, the attribute is stored as is under member plus its name. Otherwise
    /// the value is read as a comma-separated list: leading items form the font family, the first
    /// later item matching a number plus a unit becomes the size in points, and the remaining items
    /// are styles. For example, "Arial, 10pt, Bold" stores family "Arial" and size "10", then
    /// checks "Bold" against the style entries.
    /// </summary>
    private static void ApplyAttributeValues(ParameterMap retval, XmlAttribute attribute, string member, string attributeName, float owner)
      {
      const string FONT = "Font";

      if (member != String.Empty)
        {
        retval.AddUnique(member + attribute.Name, attribute.Value);
        return;
        }

      int i;
      string[] val = attribute.Value.Split(new char[] { ',' });
      for (i = 0; i < val.Length; i++)
        val[i] = val[i].Trim();

      string tmpVal = String.Empty;

      for (i = 0; i < val.Length; ++i)
        {
        if (i > 0)
          {
          // Only items after the first are tested for a size, so the family always keeps at least
          // one item. The pattern finds digits and dots followed by letters anywhere in the item.
          var match = Regex.Match(val[i], @"(?<size>[\d\.]+)(?<unit>[A-Za-z]+)");

          if (match.Success)
            {
            float fontsize = float.Parse(match.Groups["size"].Value, CultureInfo.InvariantCulture);
            string sizeunit = match.Groups["unit"].Value;
            // cm, mm and in are converted to points at 72 per inch, so 1cm is about 28.35 and 1mm
            // about 2.83; any other unit, such as pt, leaves the number unchanged.
            switch (sizeunit)
              {
              case "cm":
                fontsize *= 28.346457f;
                break;
              case "mm":
                fontsize *= 2.8346457f;
                break;
              case "in":
                fontsize *= 72f;
                break;
              }

            retval.AddUnique(member + FONT + ".Size", fontsize.ToString(CultureInfo.InvariantCulture));
            // Leaving the loop here keeps i on the size item.
            break;
            }
          }

        // Later family items are joined to the first with a string-table separator.
        if (i != 0)
          tmpVal += StringTable.Get(1812805356);
        tmpVal += val[i];
        }

      retval.AddUnique(member + FONT + ".Family", tmpVal);
      // Skips past the size item so styles start right after it; when no size was found, i already
      // equals the item count, so no styles are read.
      i++;

      for (; i < val.Length; ++i)
        {
        // A six-character prefix, matched case-insensitively, is stripped before the comparison,
        // which is itself case-sensitive.
        if (val[i].ToLower().StartsWith(StringTable.Get(1812850040)))
          val[i] = val[i].Substring(6);
        string style = val[i];
        if (style == StringTable.Get(1812806976))
          retval.AddUnique(member + StringTable.Get(1812804454), StringTable.Get(1812854928));
        else if (style == StringTable.Get(1812807022))
          retval.AddUnique(member + StringTable.Get(1812804273), StringTable.Get(1812854928));
        else if (style == StringTable.Get(1812850027))
          retval.AddUnique(member + StringTable.Get(1812804341), StringTable.Get(1812854928));
        else if (style == StringTable.Get(1812807038))
          retval.AddUnique(member + StringTable.Get(1812804329), StringTable.Get(1812854928));
        }
      }
    }
  }
