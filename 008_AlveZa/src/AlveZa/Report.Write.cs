/*
 * Turns report sections into a queue of output elements in baseItems (text, images, shapes, data
 * sets, and page and section markers), tracking the vertical position currentY and the page number
 * exitCode across page breaks. RenderSectionsOfType picks sections by kind and position and calls
 * ProcessSection. ProcessSection reserves space, measures controls with LayoutSection and
 * LayoutControls, then queues them with RenderControls. Layout has to run first because it caches
 * each control's value and height, which rendering then uses. Page breaks go through
 * PrintPageHeader, which prints footers, ends the page and prints headers; the flags
 * isPrintingHeader, isFirstPass, hasTotals and skipPageIncrement steer that sequence. Queued
 * elements reach dataSource through FlushPendingElements or are rolled back by TruncateToDataItem,
 * and expression failures are recorded through AddError.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Rolls queued output back to the first tStartDataItem marker for dataItemId. The page
        /// number (exitCode) and vertical position (currentY) are restored from that marker, the
        /// marker and every element queued after it are dropped, and the item's Counter is
        /// decremented. When no marker matches, nothing changes.
        /// </summary>
        private void TruncateToDataItem(string dataItemId)
        {
            int index = 0;
            foreach (tBase element in baseItems)
            {
                if (element.GetKind() == ElementKind.StartDataItem && ((tStartDataItem)element).DataItemId == dataItemId)
                {
                    tStartDataItem start = (tStartDataItem)element;
                    exitCode = start.PageNo;
                    currentY = start.PageOffset;
                    // Removing from baseItems while enumerating it works here only because the
                    // method returns immediately, before the enumerator advances again.
                    baseItems.RemoveRange(index, baseItems.Count - index);
                    DataItems[dataItemId].Counter--;
                    return;
                }
                index++;
            }
        }

        /// <summary>
        /// Syncs the two group-index lists of dataItem, copying in both branches so they never
        /// share one List. If TotalFieldIds is longer than TotalsCausedByList, e.g. [1,2] against
        /// [2], TotalsCausedByList becomes a copy [1,2]. Otherwise TotalFieldIds becomes a copy of
        /// TotalsCausedByList, or null when that list is empty. TotalsCausedByList must be non-null
        /// because its Count is read on every path.
        /// </summary>
        private void RestoreGroupList(DataItem dataItem)
        {
            if (dataItem.TotalFieldIds != null && dataItem.TotalsCausedByList.Count < dataItem.TotalFieldIds.Count)
            {
                dataItem.TotalsCausedByList = new List<int>(dataItem.TotalFieldIds);
                return;
            }
            dataItem.TotalFieldIds = dataItem.TotalsCausedByList.Count == 0 ? null : new List<int>(dataItem.TotalsCausedByList);
        }

        /// <summary>
        /// For an item printed only when it has detail, this first discards what was queued since
        /// its start marker. With no pending group indices it finishes the item's group totals and
        /// optionally flushes the queue. With pending indices it hands the TotalFieldIds list
        /// itself, not a copy, to TotalsCausedByList, which ProcessGroupHeaders consumes, and
        /// clears TotalFieldIds. Items without that flag only finish their totals.
        /// </summary>
        internal void ResolveDetailItem(DataItem dataItem, bool flush)
        {
            if (dataItem.PrintOnlyIfDetail)
            {
                TruncateToDataItem(dataItem.DataItemId);
                if (dataItem.TotalFieldIds == null)
                {
                    CompleteGroupTotals(dataItem, false);
                    if (flush)
                        FlushPendingElements(dataItem);
                }
                else
                {
                    dataItem.TotalsCausedByList = dataItem.TotalFieldIds;
                    dataItem.TotalFieldIds = null;
                }
            }
            else
            {
                CompleteGroupTotals(dataItem, false);
            }
        }

        /// <summary>
        /// Sends every queued element to dataSource.RenderItem in queue order, then empties the
        /// queue. On the way it clears TotalFieldIds for each data item whose start marker passes
        /// and counts each tNewPage into pageCounter. Nothing happens when HasQueuedRecords returns
        /// false.
        /// </summary>
        private void FlushPendingElements(DataItem dataItem)
        {
            if (HasQueuedRecords())
            {
                foreach (tBase element in baseItems)
                {
                    if (element is tStartDataItem)
                        DataItems[((tStartDataItem)element).DataItemId].TotalFieldIds = null;
                    else if (element is tNewPage)
                        pageCounter++;
                    dataSource.RenderItem(element);
                }
                baseItems.Clear();
            }
        }

        /// <summary>
        /// Evaluates expression and turns any exception into a recorded error. On failure the
        /// caller's expression is overwritten through ref with a replacement string, so later calls
        /// with the same stored expression no longer evaluate the failing text. A second lookup
        /// string is returned as the value.
        /// </summary>
        private object EvaluateOrDefault(string dataItemId, string sectionName, string controlName, ref string expression, Type type)
        {
            try
            {
                return Evaluate(expression);
            }
            catch (Exception ex)
            {
                AddError(dataItemId, sectionName, controlName, StringLookup.Get(1335173731), expression, ex.Message);
                expression = StringLookup.Get(1335202290);
                return StringLookup.Get(1335202300);
            }
        }

        /// <summary>
        /// Resolves expression with format into a value and its value-type name. On failure in
        /// silent mode, the expression is replaced and an empty string is returned without
        /// recording anything. Otherwise the error is recorded, and the expression and result are
        /// replaced as in EvaluateOrDefault. Both failure paths set the same value type.
        /// </summary>
        private object EvaluateWithFallback(string dataItemId, string sectionName, string controlName, ref string expression, string format, bool silent, out string valueType)
        {
            try
            {
                return ResolveName(expression, out valueType, format);
            }
            catch (Exception ex)
            {
                if (silent)
                {
                    expression = StringLookup.Get(1335202280);
                    valueType = StringLookup.Get(1335172691);
                    return string.Empty;
                }
                AddError(dataItemId, sectionName, controlName, StringLookup.Get(1335173731), expression, ex.Message);
                expression = StringLookup.Get(1335202290);
                valueType = StringLookup.Get(1335172691);
                return StringLookup.Get(1335202300);
            }
        }

        /// <summary>
        /// Queues the output element for one finished control value, after mail-merge field
        /// replacement. One reserved control name sends the value straight to Printer.RenderContext
        /// and queues nothing. Every other control is looked up and dispatched on its DisplayMode
        /// to image rendering, a tShape, a tDataSet or, by default, a tText. The tShape and tText
        /// carry the control's laid-out height from Rotation2.
        /// </summary>
        private void RenderTextValue(string dataItemId, string sectionName, string controlName, string value, string text, string valueType, ControlProperties properties, float offset)
        {
            value = ApplyMailMerge(dataItemId, sectionName, controlName, value);
            if (controlName == StringLookup.Get(1335202263))
            {
                // Without a RenderContext the value is dropped.
                if (Printer.RenderContext != null)
                    Printer.RenderContext.WriteLine2(value);
                return;
            }

            FieldMap control = FindSection(dataItemId, sectionName, controlName);
            string mode = control.DisplayMode;
            if (mode == StringLookup.Get(1335180552))
            {
                RenderFieldSafely(dataItemId, sectionName, control);
            }
            else if (mode == StringLookup.Get(1335180572))
            {
                // offset is the downward shift ProcessSection computed for the section;
                // RenderControls passes it only for certain top-aligned captions, and
                // ComputeCellText passes 0.
                QueueRecord(new tShape(controlName, control.Rotation2, offset));
            }
            else if (mode == StringLookup.Get(1335175051) || mode == StringLookup.Get(1335175067))
            {
                // Builds a DataSet from every data item that has Events: one table per item, named
                // by its id, with one column per EventSink named by FieldName and one row per
                // collected value. For two sinks of three values each, cells is a 3x2 array and
                // the table gets 2 columns and 3 rows.
                DataSet dataSet = new DataSet();
                foreach (DataItem item in DataItems.Values)
                {
                    if (item.Events != null)
                    {
                        DataTable table = dataSet.Tables.Add(item.DataItemId);
                        // The array is sized from the first sink's value count, so every sink of
                        // an item is expected to hold that many values; the row count used below
                        // is the last sink's count.
                        object[,] cells = new object[item.Events[0].Values.Count, item.Events.Count()];
                        int columns = 0;
                        int rows = 0;
                        foreach (EventSink sink in item.Events)
                        {
                            rows = 0;
                            // A column's type is the type of the last value in its sink; it stays
                            // double when the sink holds no values.
                            Type columnType = typeof(double);
                            foreach (object cell in sink.Values)
                            {
                                cells[rows++, columns] = cell;
                                columnType = cell.GetType();
                            }
                            columns++;
                            table.Columns.Add(new DataColumn(sink.FieldName, columnType));
                        }
                        for (int row = 0; row < rows; row++)
                        {
                            DataRow dataRow = table.NewRow();
                            for (int column = 0; column < columns; column++)
                                dataRow[column] = cells[row, column];
                            table.Rows.Add(dataRow);
                        }
                    }
                }
                QueueRecord(new tDataSet(controlName, dataSet));
            }
            else
            {
                // When suppressEmptyText is set, one value type is remapped to the default type
                // that captions use.
                if (suppressEmptyText && valueType == StringLookup.Get(1335175026))
                    valueType = StringLookup.Get(1335172691);
                // For spreadsheet output, text of the default type is mail-merged too, so both
                // value and text carry resolved fields.
                if (Printer.IsSpreadsheetOutput() && valueType == StringLookup.Get(1335172691))
                    text = ApplyMailMerge(dataItemId, sectionName, controlName, text);

                tText textElement = new tText(controlName, value, text, valueType, properties, control.Rotation2);
                QueueRecord(textElement);
                Debug.WriteControl2(controlName, value, valueType);
            }
        }

        /// <summary>
        /// Queues an image element with the control's laid-out height. scale is true for images
        /// produced by expressions (ComputeCellText) and false for images stored on the control
        /// (RenderFieldSafely).
        /// </summary>
        private void RenderImage(string dataItemId, string sectionName, string controlName, ImageBytes image, bool scale)
        {
            FieldMap control = FindSection(dataItemId, sectionName, controlName);
            tImage element = new tImage(controlName, image, control.Rotation2, scale);
            QueueRecord(element);
            Debug.WriteControl2(controlName, StringLookup.Get(1335202096), null);
        }

        private void RenderEmbeddedImage(string dataItemId, string sectionName, string controlName)
        {
            FieldMap control = FindSection(dataItemId, sectionName, controlName);
            tEmbeddedImage element = new tEmbeddedImage(controlName, control.Rotation2);
            QueueRecord(element);
            Debug.WriteControl2(controlName, StringLookup.Get(1335202082), null);
        }

        /// <summary>
        /// Evaluates a control's value using a one-entry cache kept on the control. Tag holds the
        /// value, Expression its value type, Properties its properties, and IsVisible2 marks the
        /// cache as filled. LayoutControls calls with consume false, which fills the cache and
        /// leaves it marked. The later RenderControls pass calls with consume true, reusing that
        /// value and clearing the mark. Each expression is therefore evaluated once per
        /// layout-and-render of a section.
        /// </summary>
        private object ComputeCellValue(FieldMap control, string dataItemId, string sectionName, string controlName, ref string expression, string format, string propertiesScript, ref string hyperlink, bool silent, bool consume, out string valueType, out ControlProperties properties)
        {
            if (control.IsVisible2)
            {
                valueType = control.Expression;
                properties = control.Properties;
                if (consume)
                    control.IsVisible2 = false;
                return control.Tag;
            }

            properties = null;
            // A failing properties script leaves properties null, so the value below is formatted
            // with the plain format argument.
            if (propertiesScript != null)
            {
                try
                {
                    properties = RunScript(propertiesScript);
                }
                catch (Exception ex)
                {
                    if (!silent)
                        AddError(dataItemId, sectionName, controlName, StringLookup.Get(1335173948), propertiesScript, ex.Message);
                }
            }

            // The hyperlink expression is evaluated only when the properties script did not
            // already supply a link; a null result leaves properties untouched.
            if (!string.IsNullOrEmpty(hyperlink) && properties?.Hyperlink == null)
            {
                string link = EvaluateStringOrNull(ref hyperlink, dataItemId, sectionName, silent, controlName);
                if (link != null)
                {
                    if (properties == null)
                        properties = new ControlProperties();
                    properties.Hyperlink = link;
                }
            }

            // A FormatString from the properties script takes precedence over format.
            object value = EvaluateWithFallback(dataItemId, sectionName, controlName, ref expression, properties?.FormatString ?? format, silent, out valueType);
            control.Tag = value;
            control.Expression = valueType;
            control.Properties = properties;
            // With consume true the value is stored but the cache is left unmarked, so the next
            // call evaluates again.
            control.IsVisible2 = !consume;
            return value;
        }

        /// <summary>
        /// Gets a control's value, consuming any cached one, and queues it for output. For
        /// spreadsheet or preview output it also builds a text form. Date and number types become
        /// an invariant raw string followed by a separator, the displayed value, the type name and
        /// the properties; other types use the value's string. Other outputs get empty text.
        /// Exceptions anywhere here are recorded unless silent, and the value is returned either
        /// way.
        /// </summary>
        private object ComputeCellText(FieldMap control, string dataItemId, string sectionName, string controlName, ref string expression, string format, string propertiesScript, ref string hyperlink, bool silent, out string valueType, out ControlProperties properties)
        {
            object value = ComputeCellValue(control, dataItemId, sectionName, controlName, ref expression, format, propertiesScript, ref hyperlink, silent, true, out valueType, out properties);
            // A null value becomes an empty string so the ToString calls below cannot fail.
            if (value == null)
                value = string.Empty;

            try
            {
                string text;
                if (Printer.IsSpreadsheetOutput() || Printer.Preview)
                {
                    if (valueType == StringLookup.Get(1335172606))
                    {
                        text = value is string ? value as string : string.Empty;
                    }
                    else if (valueType == StringLookup.Get(1335172696) || valueType == StringLookup.Get(1335175039))
                    {
                        // Date types re-evaluate the expression to get the raw DateTime. A null
                        // result gives empty text, and a result that is not a DateTime throws at
                        // the cast and ends in the catch below.
                        if (Evaluate(expression) == null)
                        {
                            text = string.Empty;
                        }
                        else
                        {
                            string date = ((DateTime)Evaluate(expression)).ToString(StringLookup.Get(1335223800));
                            text = string.Concat(new object[] { date, StringLookup.Get(1335174952), value.ToString(), StringLookup.Get(1335172696), properties });
                        }
                    }
                    else if (valueType == StringLookup.Get(1335172540))
                    {
                        // Numbers are normalised to decimal before invariant formatting: infinity
                        // and NaN doubles become 0, and other non-decimal values go through
                        // Convert.ChangeType. For example, an int 5 yields "5", while a double
                        // beyond decimal's range makes ChangeType throw into the catch below.
                        object number = Evaluate(expression);
                        if (!(number is decimal))
                        {
                            number = number is double && (double.IsInfinity((double)number) || double.IsNaN((double)number))
                                ? (object)decimal.Zero
                                : Convert.ChangeType(number, typeof(decimal));
                        }
                        string invariant = ((decimal)number).ToString(CultureInfo.InvariantCulture);
                        text = string.Concat(new object[] { invariant, StringLookup.Get(1335174952), value.ToString(), StringLookup.Get(1335172540), properties });
                    }
                    else
                    {
                        text = value.ToString();
                    }
                }
                else
                {
                    text = string.Empty;
                }

                // Image values are queued as scaled images; everything else goes to
                // RenderTextValue with its string form and no offset.
                if (value is ImageBytes)
                    RenderImage(dataItemId, sectionName, controlName, value as ImageBytes, true);
                else
                    RenderTextValue(dataItemId, sectionName, controlName, value.ToString(), text, valueType, properties, 0f);
            }
            catch (Exception ex)
            {
                if (!silent)
                    AddError(dataItemId, sectionName, controlName, StringLookup.Get(1335174134), expression, ex.Message);
            }
            return value;
        }

        /// <summary>
        /// Evaluates a show condition and requires a bool result; any other result or an exception
        /// counts as failure. In silent mode a failure hides the control by returning false.
        /// Otherwise the error is recorded, the caller's expression is set to null and true is
        /// returned. Callers only evaluate non-null conditions, so after a reported failure the
        /// condition is dropped for good and the control shows.
        /// </summary>
        private bool EvaluateBoolean(ref string expression, string dataItemId, string sectionName, bool silent, string controlName)
        {
            string message;
            try
            {
                object result = EvaluateScript(expression);
                if (result is bool)
                    return (bool)result;
                message = StringLookup.Get(1335202068);
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            if (silent)
                return false;
            AddError(dataItemId, sectionName, controlName, StringLookup.Get(1335174134), expression, message);
            expression = null;
            return true;
        }

        /// <summary>
        /// Evaluates a script to a string, giving null for a null result. An exception also returns
        /// null; only when not silent is the error recorded and the caller's expression cleared, so
        /// a silent failure is tried again on the next call.
        /// </summary>
        private string EvaluateStringOrNull(ref string expression, string dataItemId, string sectionName, bool silent, string controlName)
        {
            string message;
            try
            {
                return EvaluateScript(expression)?.ToString();
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            if (!silent)
            {
                AddError(dataItemId, sectionName, controlName, StringLookup.Get(1335173790), expression, message);
                expression = null;
            }
            return null;
        }

        /// <summary>
        /// Queues the control's stored image, its embedded image, or both when both exist.
        /// Exceptions are recorded against the control instead of stopping the section.
        /// </summary>
        private void RenderFieldSafely(string dataItemId, string sectionName, FieldMap control)
        {
            try
            {
                if (control.LoadImageBytes() != null)
                    RenderImage(dataItemId, sectionName, control.ControlName, control.LoadImageBytes(), false);
                if (control.ImageReference != null)
                    RenderEmbeddedImage(dataItemId, sectionName, control.ControlName);
            }
            catch (Exception ex)
            {
                AddError(dataItemId, sectionName, control.ControlName, null, null, ex.Message);
            }
        }

        /// <summary>
        /// Replaces mail-merge fields in rich text. RichText.GetTextType classifies the text and
        /// may rewrite it through ref; text of the default type is returned as is. Each field
        /// between the type's start and end delimiters is HTML-decoded and formatted through
        /// FormatValue. With start delimiter S and end delimiter E, "Hi SNameE!" becomes "Hi " plus
        /// the formatted value of Name plus "!".
        /// </summary>
        private string ApplyMailMerge(string dataItemId, string sectionName, string controlName, string text)
        {
            RichText.TextType textType = RichText.GetTextType(ref text);
            if (textType != default(RichText.TextType))
            {
                string startDelimiter, endDelimiter;
                RichText.GetMailMergeDelimiters(textType, out startDelimiter, out endDelimiter);
                StringBuilder result = new StringBuilder();
                int position = 0;
                int start;
                // An opening delimiter with no closing delimiter is passed over, and scanning
                // continues after it.
                while ((start = text.IndexOf(startDelimiter, position)) > 0)
                {
                    result.Append(text, position, start - position);
                    start += startDelimiter.Length;
                    int end = text.IndexOf(endDelimiter, start);
                    if (end != -1)
                    {
                        string field = text.Substring(start, end - start);
                        try
                        {
                            string valueType;
                            result.Append(FormatValue(HttpUtility.HtmlDecode(field), out valueType, null));
                        }
                        catch (Exception ex)
                        {
                            // A field that fails to format is recorded and replaced by a
                            // placeholder string, and the remaining fields are still processed.
                            AddError(dataItemId, sectionName, controlName, StringLookup.Get(1335202164), field, ex.Message);
                            result.Append(StringLookup.Get(1335202300));
                        }
                        position = end + endDelimiter.Length;
                    }
                    else
                    {
                        position = start;
                    }
                }
                // position stays 0 when no field was found, and the text is then returned without
                // rebuilding.
                if (position != 0)
                {
                    result.Append(text, position, text.Length - position);
                    text = result.ToString();
                }
            }
            return text;
        }

        /// <summary>
        /// Only controls of one DisplayMode that have a Label get caption text, obtained by passing
        /// Language and GlobalLanguage to Caption; a null caption and every other case yield an
        /// empty string.
        /// </summary>
        internal string GetCaptionText(FieldMap control)
        {
            if (control.DisplayMode == StringLookup.Get(1335173296) && control.Label != null)
                return control.Label.Caption(Language, GlobalLanguage) ?? string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// First pass of section output: measures each visible control, stores its laid-out height
        /// in Rotation2 and returns the lowest bottom edge (Top plus height) among them. A control
        /// is visible when it is IsVisible, not IsSuppressed and its DisplayText condition is true.
        /// Odd rows use Headers and even rows use Details when present, otherwise Children;
        /// containers recurse. Leaf values go through ComputeCellValue without consuming, so
        /// RenderControls reuses them later.
        /// </summary>
        private float LayoutControls(string dataItemId, string sectionName, List<FieldMap> controls, bool oddRow, bool silent, float maxHeight)
        {
            float height = 0f;
            foreach (FieldMap control in controls)
            {
                bool visible = control.IsVisible && !control.IsSuppressed;
                if (visible && control.DisplayText != null)
                    visible = EvaluateBoolean(ref control.DisplayText, dataItemId, sectionName, silent, control.GetIdString());

                if (visible)
                {
                    List<FieldMap> children;
                    if (oddRow && control.Headers != null)
                        children = control.Headers;
                    else if (!oddRow && control.Details != null)
                        children = control.Details;
                    else
                        children = control.Children;

                    if (children == null)
                    {
                        // Locked leaves grow to fit their content. The extra height from
                        // MeasureContentHeight is added to BoxHeight, but clipped so the control
                        // ends at maxHeight. With Top 10, BoxHeight 5, extra 20 and maxHeight 30,
                        // extra becomes 15 and Rotation2 becomes 20. Other leaves keep BoxHeight.
                        if (control.IsLocked)
                        {
                            object value;
                            string valueType;
                            ControlProperties properties;
                            if (control.IsSourceEmpty())
                            {
                                // With no data source, an image-mode control measures its image,
                                // decoded from the Base64 ImageReference when present; any other
                                // control measures its caption.
                                if (control.DisplayMode == StringLookup.Get(1335180552))
                                {
                                    if (control.ImageReference != null)
                                        value = System.Drawing.Image.FromStream(new MemoryStream(Convert.FromBase64String(control.ImageReference)));
                                    else
                                        value = control.GetImage();
                                }
                                else
                                {
                                    value = GetCaptionText(control);
                                }
                                valueType = StringLookup.Get(1335172691);
                                properties = null;
                            }
                            else
                            {
                                value = ComputeCellValue(control, dataItemId, sectionName, control.GetIdString(), ref control.DataSource, control.Path, control.ToolTip, ref control.DefaultHyperlink, silent, false, out valueType, out properties);
                            }

                            // Strings are mail-merged before measuring so the measured text
                            // matches what RenderTextValue will output.
                            if (value is string)
                                value = ApplyMailMerge(dataItemId, sectionName, control.GetIdString(), value as string);

                            float extra = control.MeasureContentHeight(Printer, value, valueType, properties);
                            if (control.Top + control.BoxHeight + extra > maxHeight)
                                extra = maxHeight - (control.Top + control.BoxHeight);
                            control.Rotation2 = control.BoxHeight + extra;
                        }
                        else
                        {
                            control.Rotation2 = control.BoxHeight;
                        }

                        if (control.Top + control.Rotation2 > height)
                            height = control.Top + control.Rotation2;
                    }
                    else
                    {
                        float childHeight = LayoutControls(dataItemId, sectionName, children, oddRow, silent, maxHeight);
                        // In one container mode the children form a row, and all of them get the
                        // row's height: childHeight minus the container's Top. For example, Top 10
                        // with children ending at 25 gives each child 15. Another mode stacks the
                        // children and takes the sum of their heights.
                        if (control.DisplayMode == StringLookup.Get(1335202155))
                        {
                            float rowHeight = childHeight - control.Top;
                            foreach (FieldMap child in children)
                                child.Rotation2 = rowHeight;
                            control.Rotation2 = rowHeight;
                            if (childHeight > height)
                                height = childHeight;
                        }
                        else if (control.DisplayMode == StringLookup.Get(1335202129))
                        {
                            control.Rotation2 = 0f;
                            foreach (FieldMap child in children)
                                control.Rotation2 += child.Rotation2;
                            if (control.Top + control.Rotation2 > height)
                                height = control.Top + control.Rotation2;
                        }
                    }
                }
                else if (!control.IsSuppressed)
                {
                    // Invisible controls that are not suppressed collapse to zero height;
                    // suppressed ones get their height from LayoutSection.
                    control.Rotation2 = 0f;
                }
            }
            return height;
        }

        /// <summary>
        /// Lays out a section's controls and returns the height the section will use. Repeated or
        /// visible sections return the laid-out height. They also stretch each suppressed control
        /// by the amount that height differs from TopMargin2: with TopMargin2 20 and height 32, a
        /// suppressed control of BoxHeight 20 gets 32. Collapsed-only sections are laid out but
        /// keep TopMargin2, as do sections with none of the three flags.
        /// </summary>
        private float LayoutSection(string dataItemId, DataSection section, bool oddRow, bool silent, float maxHeight)
        {
            if (section.IsRepeated || section.IsVisible || section.IsCollapsed)
            {
                float height = LayoutControls(dataItemId, section.Caption5, section.Items, oddRow, silent, maxHeight);
                if (section.IsRepeated || section.IsVisible)
                {
                    foreach (FieldMap control in section.Items)
                    {
                        if (control.IsSuppressed)
                            control.Rotation2 = control.BoxHeight + height - section.TopMargin2;
                    }
                    return height;
                }
            }
            return section.TopMargin2;
        }

        /// <summary>
        /// Second pass of section output: walks the controls the same way as LayoutControls and
        /// queues their elements, reusing the values and heights the layout pass stored. Suppressed
        /// controls are not skipped here; they print with the height LayoutSection gave them.
        /// Returns the summed heights of row containers, so a parent stack can queue a move back by
        /// that amount.
        /// </summary>
        private float RenderControls(string dataItemId, string sectionName, List<FieldMap> controls, bool oddRow, float offset, bool silent)
        {
            float rowOffset = 0f;
            foreach (FieldMap control in controls)
            {
                // The condition is evaluated again here rather than taken from the layout pass.
                bool visible = control.IsVisible;
                if (visible && control.DisplayText != null)
                    visible = EvaluateBoolean(ref control.DisplayText, dataItemId, sectionName, silent, control.GetIdString());

                if (visible)
                {
                    List<FieldMap> children;
                    if (oddRow && control.Headers != null)
                        children = control.Headers;
                    else if (!oddRow && control.Details != null)
                        children = control.Details;
                    else
                        children = control.Children;

                    if (children == null)
                    {
                        string valueType = StringLookup.Get(1335172691);
                        ControlProperties properties = null;
                        if (control.IsSourceEmpty())
                        {
                            if (control.DisplayMode == StringLookup.Get(1335180552))
                            {
                                RenderFieldSafely(dataItemId, sectionName, control);
                            }
                            else
                            {
                                object caption = GetCaptionText(control);
                                // The section's downward shift applies only to captions of one
                                // mode sitting at Top 0 whose format mask has one value, or a
                                // second value when Borders is neither one value nor contains
                                // another; all other captions get no offset.
                                bool shift = control.DisplayMode == StringLookup.Get(1335180572) && control.Top == 0f
                                    && (control.FormatMask == StringLookup.Get(1335173200)
                                        || control.FormatMask == StringLookup.Get(1335173138) && control.Borders != StringLookup.Get(1335180450) && !control.Borders.Contains(StringLookup.Get(1335173602)));
                                if (!string.IsNullOrEmpty(control.DefaultHyperlink))
                                {
                                    string link = EvaluateStringOrNull(ref control.DefaultHyperlink, dataItemId, sectionName, silent, control.ControlName);
                                    if (link != null)
                                        properties = new ControlProperties { Hyperlink = link };
                                }
                                RenderTextValue(dataItemId, sectionName, control.ControlName, caption as string, caption as string, StringLookup.Get(1335172691), properties, shift ? offset : 0f);
                            }
                        }
                        else
                        {
                            // Path is used as the format when set; otherwise the environment's
                            // field format for this item and control is used.
                            ComputeCellText(control, dataItemId, sectionName, control.ControlName, ref control.DataSource, control.Path ?? Env.GetFieldFormat(dataItemId, control.ControlName2), control.ToolTip, ref control.DefaultHyperlink, silent, out valueType, out properties);
                        }
                    }
                    else
                    {
                        // Row containers of one control type queue a tAutoFit before their
                        // children.
                        if (control.DisplayMode == StringLookup.Get(1335202155) && control.ControlType == StringLookup.Get(1335180466))
                            QueueRecord(new tAutoFit(control.ControlName));

                        float childOffset = RenderControls(dataItemId, sectionName, children, oddRow, 0f, silent);
                        string mode = control.DisplayMode;
                        // After its children, a row container queues a move down by its height and
                        // adds that height to the returned offset. A stack container queues a move
                        // back up by its children's row offset. A third mode also outputs the
                        // container's own value, with a null DataSource taken as empty.
                        if (mode == StringLookup.Get(1335202155))
                        {
                            rowOffset += control.Rotation2;
                            QueueRecord(new tRowOffset(control.Rotation2));
                        }
                        else if (mode == StringLookup.Get(1335202129))
                        {
                            QueueRecord(new tRowOffset(-childOffset));
                        }
                        else if (mode == StringLookup.Get(1335202141))
                        {
                            if (control.DataSource == null)
                                control.DataSource = string.Empty;
                            string valueType;
                            ControlProperties properties;
                            ComputeCellText(control, dataItemId, sectionName, control.ControlName, ref control.DataSource, control.Path ?? Env.GetFieldFormat(dataItemId, control.ControlName2), control.ToolTip, ref control.DefaultHyperlink, silent, out valueType, out properties);
                        }
                    }
                }
                else
                {
                    // A hidden control drops any value cached during layout so a later render
                    // cannot reuse it. Except in one mode, it queues an empty tText so the
                    // control's slot is still present.
                    control.IsVisible2 = false;
                    if (control.DisplayMode != StringLookup.Get(1335180572))
                        QueueRecord(new tText(control.ControlName, string.Empty, string.Empty, StringLookup.Get(1335172691), null, control.Rotation2));
                }
            }
            return rowOffset;
        }

        /// <summary>
        /// Decides where the next section starts, breaking the page through PrintPageHeader when
        /// needed, and returns that position; currentY changes only through such a break. A pending
        /// NewPage request always breaks. A printable section outside spreadsheet output is
        /// anchored to the page bottom: with End 280, BottomMargin2 20 and a parent FooterSum of 15
        /// it starts at 245. A non-hidden anchored section breaks the page if currentY is already
        /// past that position. Otherwise a break happens when less than height remains; 0.01
        /// absorbs rounding.
        /// </summary>
        private double ReserveSpace(DataItem dataItem, DataSection section, WhereEnum where, float height)
        {
            double position;
            if (hasTotals)
            {
                hasTotals = false;
                PrintPageHeader(dataItem, false);
                position = currentY;
            }
            else if (section.IsPrintable && !Printer.IsSpreadsheetOutput())
            {
                position = Printer.End() - section.BottomMargin2 - (dataItem.Parent == null ? 0f : dataItem.Parent.FooterSum);
                if (!section.IsHidden && position < currentY - 0.01f)
                {
                    PrintPageHeader(dataItem, false);
                    position = currentY;
                }
            }
            else if (Printer.SpaceLeft(currentY) < height - 0.01f)
            {
                PrintPageHeader(dataItem, false);
                position = currentY;
            }
            else
            {
                position = currentY;
            }
            Output = true;
            return position;
        }

        /// <summary>
        /// Raised by ProcessSection with the item id and section caption, before OnPreSection and
        /// before the section's own script.
        /// </summary>
        public event OnWriteEventHandler OnWrite
        {
            add { writeHandler += value; }
            remove { writeHandler -= value; }
        }

        public event OnWriteEventHandler OnPreSection
        {
            add { preSectionHandlers += value; }
            remove { preSectionHandlers -= value; }
        }

        public event OnWriteEventHandler OnPostSection
        {
            add { postSectionHandlers += value; }
            remove { postSectionHandlers -= value; }
        }

        /// <summary>
        /// Outputs one section. Handlers and the section script run first, then the group filter
        /// and the show condition decide Output. If the section prints, space is reserved, the
        /// section is laid out and space is reserved again for the laid-out height. The controls
        /// are then queued between tStartSection and tEndSection markers while currentY advances.
        /// Spanning sections then pull the footers of every ancestor item.
        /// </summary>
        private void ProcessSection(DataItem dataItem, DataSection section, WhereEnum where)
        {
            // written keeps IsMerged from entry. Printing is skipped if IsMerged turns from false
            // to true during the calls below, as when a page-header pass triggered by ReserveSpace
            // has already printed this section.
            bool written = section.IsMerged;

            Output = true;
            Debug.WriteSection2(dataItem.DataItemId, section.Caption5);

            writeHandler?.Invoke(dataItem.DataItemId, section.Caption5);
            preSectionHandlers?.Invoke(dataItem.DataItemId, section.Caption5);

            if (section.SectionId2 != null)
                ExecuteScript(section.SectionId2, null);

            // A nonzero PageIndex ties the section to one group index, so it prints only while
            // ProcessGroupHeaders has set currentGroupIndex to that value.
            if (section.PageIndex != 0 && currentGroupIndex != section.PageIndex)
                Output = false;

            // IsLocked also serves as the silent flag, so for such sections a failing condition
            // hides the section without an error.
            if (Output && section.DataItemId2 != null)
                Output = EvaluateBoolean(ref section.DataItemId2, dataItem.DataItemId, section.Caption5, section.IsLocked, null);

            // This first reservation uses RightMargin2 alone and can break the page before
            // anything is measured.
            if (Output)
                ReserveSpace(dataItem, section, where, section.RightMargin2);

            postSectionHandlers?.Invoke(dataItem.DataItemId, section.Caption5);

            if (Output && (written || !section.IsMerged))
            {
                double PosStart = currentY;

                // Repeated sections may grow to the whole printable page height, less the item's
                // footers and LeftMargin2; other sections are limited to TopMargin2.
                float approxHeight = (section.IsRepeated)
                    ? Printer.GetOrientedHeight() - Printer.TopMargin - Printer.BottomMargin - dataItem.FooterSum - section.LeftMargin2
                    : section.TopMargin2;

                // (Counter + 1) % 2 == 1 holds for even counters, so the first record (Counter 0)
                // counts as an odd row and takes Headers lists.
                float height = LayoutSection(dataItem.DataItemId, section,
                    (dataItem.Counter + 1) % 2 == 1, section.IsLocked, approxHeight);
                double newOffset = ReserveSpace(dataItem, section, where, section.RightMargin2 - section.TopMargin2 + height);

                // dx is how far the reservation moved the section below currentY, e.g. for a
                // bottom-anchored section; it becomes the shift for qualifying captions.
                float dx = newOffset > currentY
                    ? Convert.ToSingle(newOffset - currentY)
                    : 0;
                
                currentY = newOffset;
                // When the section starts on a fresh page, this queues the watermark and a
                // tNewPage carrying the current page number exitCode.
                if (currentY == 0 || PosStart == 0)
                {
                    WriteWatermark(true);
                    QueueRecord(new tNewPage(dataItem.DataItemId, exitCode, Printer.Landscape, false));
                }

                // Adjust region height if autosize and we went over a page
                if (section.IsRepeated && currentY != PosStart && Printer.SpaceLeft(currentY) - dataItem.FooterSum < height)
                {
                    height = LayoutSection(dataItem.DataItemId, section,
                        (dataItem.Counter + 1) % 2 == 1, section.IsLocked, 
                        (float)Printer.SpaceLeft(currentY) - dataItem.FooterSum);
                }

                QueueRecord(new tStartSection(dataItem.DataItemId, dataItem.Parent?.DataItemId, section.Caption5, currentY, where, height));

                RenderControls(dataItem.DataItemId,
                    section.Caption5,
                    section.Items,
                    (dataItem.Counter + 1) % 2 == 1,
                    dx,
                    section.IsLocked);

                // currentY advances by the laid-out height when a repeated section grew or a
                // visible section shrank, and by TopMargin2 otherwise. With TopMargin2 20, a
                // repeated section of 35 adds 35, a visible one of 12 adds 12, and a visible one
                // of 35 adds only 20.
                currentY += (section.IsRepeated && (height > section.TopMargin2))
                     || (section.IsVisible && (height < section.TopMargin2)) ? height : section.TopMargin2;

                QueueRecord(new tEndSection(currentY));

                // ShowDetail on the item and all its ancestors is what the spanning-footer step
                // below checks.
                dataItem.ShowDetail = true;

                for (DataItem parent = dataItem.Parent; parent != null; parent = parent.Parent)
                    parent.ShowDetail = true;
            }

            if (!Printer.IsSpreadsheetOutput() && section.IsSpanning && dataItem.ShowDetail)
            {
                for (DataItem d = dataItem.Parent; d != null; d = d.Parent)
                {
                    RenderSectionsOfType(d, DataSection.SectionKind.TransFooter, WhereEnum.Default);
                    RenderSectionsOfType(d, DataSection.SectionKind.Footer, WhereEnum.Default);
                }
            }

            Debug.WriteOutputSection(Output, Convert.ToSingle(currentY));

            // Clearing skipPageIncrement here means a request to skip the page increment only
            // lasts until the next section is processed.
            skipPageIncrement = false;
        }

        /// <summary>
        /// Prints the group headers for every group index queued in TotalsCausedByList, oldest
        /// first, removing each one so the list ends empty. During each render, currentGroupIndex
        /// is set so that sections with a nonzero PageIndex print only for their own group.
        /// outputPath is taken from the environment's key for the group. Items with NewPagePerGroup
        /// start a new page per group once Counter is above 0.
        /// </summary>
        private void ProcessGroupHeaders(string dataItemId)
        {
            var dataItem = DataItems[dataItemId];
            while (dataItem.TotalsCausedByList.Count > 0)
            {
                if (dataItem.NewPagePerGroup && dataItem.Counter > 0)
                    PrintPageHeader(dataItem, false);
                currentGroupIndex = dataItem.TotalsCausedByList[0];
                outputPath = Env.GetGroupKey(dataItemId, currentGroupIndex);
                RenderSectionsOfType(dataItem, DataSection.SectionKind.GroupHeader, WhereEnum.Default);
                currentGroupIndex = 0;
                dataItem.TotalsCausedByList.RemoveAt(0);
            }
        }

        /// <summary>
        /// Sums TopMargin2 over the item's group footer sections; for example, footers of 8 and 12
        /// give 20.
        /// </summary>
        private float GetGroupFooterHeight(string dataItemId)
        {
            var dataItem = GetDataItem(dataItemId);
            float height = 0;
            foreach (DataSection section in dataItem.Sections)
            {
                if (section.Kind == DataSection.SectionKind.GroupFooter)
                    height += section.TopMargin2;
            }
            return height;
        }

        /// <summary>
        /// Prints an item's sections of one kind, in section order. The Default position becomes
        /// First before the item's first record (Counter 0) and Middle after it. Hidden sections
        /// always qualify; otherwise Middle skips Header and Footer kinds, First skips Footer, Last
        /// skips Header, and any other position leaves only hidden sections. A qualifying section
        /// prints only when it is not yet merged or not enabled. It is then marked merged, so it is
        /// not printed again until PrintPageHeader resets the flags.
        /// </summary>
        private void RenderSectionsOfType(DataItem dataItem, DataSection.SectionKind type, WhereEnum where)
        {
            if (where == WhereEnum.Default)
                where = dataItem.Counter > 0 ? WhereEnum.Middle : WhereEnum.First;
            foreach (DataSection section in dataItem.Sections.Where(s => s.Kind == type))
            {
                bool process = false;
                if (section.IsHidden)
                {
                    process = true;
                }
                else
                {
                    switch (where)
                    {
                        case WhereEnum.Middle:
                            if (section.Kind != DataSection.SectionKind.Header && section.Kind != DataSection.SectionKind.Footer)
                                process = true;
                            break;

                        case WhereEnum.First:
                            if (section.Kind != DataSection.SectionKind.Footer)
                                process = true;
                            break;

                        case WhereEnum.Last:
                            if (section.Kind != DataSection.SectionKind.Header)
                                process = true;
                            break;

                    }
                }
                if (process)
                {
                    if (!section.IsMerged || !section.IsEnabled)
                    {
                        ProcessSection(dataItem, section, where);
                        section.IsMerged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Ends the current page if anything was placed on it (currentY not 0). It records currentY
        /// as Printer.MaxPaperHeight, shows a message for manual breaks, resets currentY and queues
        /// a tTrialMode notice when any of its flags is set. It then advances the page number
        /// exitCode, unless skipPageIncrement asks to skip it once. Only automatic breaks queue a
        /// tNewPage here; manual breaks get theirs from ProcessSection when the next section starts
        /// at the top.
        /// </summary>
        private void StartNewPage(DataItem dataItem, bool autoNewPage)
        {
            if (currentY != 0)
            {
                Printer.MaxPaperHeight = currentY;

                if (!autoNewPage)
                    ShowMessageResource(pageCounter);
                currentY = 0;
                if (TrialMode || IsVersionWarned() || IsExpiringSoonFlag())
                {
                    QueueRecord(new tTrialMode(TrialMode, IsVersionWarned(), GetVersionWarningText(), IsExpiringSoonFlag(),
                        GetExpiryWarningText(), GetExpiryActionText(), GetExpiryNoteText()));
                }

                if (skipPageIncrement)
                    skipPageIncrement = false;
                else
                    exitCode++;

                if (autoNewPage)
                    QueueRecord(new tNewPage(dataItem.DataItemId, exitCode, Printer.Landscape, autoNewPage));
            }
        }

        /// <summary>
        /// Closes the last page as an automatic break, using the last data item in DataItems (at
        /// least one must exist). It then passes the first-page, last-page and general paper
        /// sources from Env to the printer, each with its own selector argument.
        /// </summary>
        private void FinishReport()
        {
            StartNewPage(DataItems.Values.ElementAt(DataItems.Count - 1), true);
            Printer.PaperSource(Env.GetFirstPagePaperSource(), 1);
            Printer.PaperSource(Env.GetLastPagePaperSource(), -1);
            Printer.PaperSource(Env.GetPaperSource(), 0);
        }

        #region NewPage

        /// <summary>
        /// Start a new page.
        /// </summary>
        public void NewPage()
        {
            // Only requests the break: hasTotals makes the next ReserveSpace call run
            // PrintPageHeader. On an empty page (currentY 0) nothing is requested.
            if (currentY != 0)
                hasTotals = true;
        }

        /// <summary>
        /// Start a new page without output trans normal/footers and header/trans headers.
        /// </summary>
        public void NewPageWithoutTransportTotals()
        {
            // With isFirstPass set, the break's EndGroup skips TransFooter sections and
            // PrintPageHeader skips TransHeader sections; the header pass then clears the flag.
            isFirstPass = true;
            this.NewPage();
        }

        #endregion

        #region Write Totals

        /// <summary>
        /// Raises the "BEFORE" totals notification from the root item down to dataItem. Ancestors
        /// receive -3 when toLevel is 0 and toLevel otherwise. For a chain of root, parent and
        /// child called with 0, root and parent get -3 and the child gets 0.
        /// </summary>
        private void NotifyGroupLevel(DataItem dataItem, int toLevel)
        {
            if (dataItem.Parent != null)
                NotifyGroupLevel(dataItem.Parent, (toLevel == 0 ? -3 : toLevel));
            totalsHandler?.Invoke(dataItem.DataItemId, "BEFORE", toLevel);
        }

        /// <summary>
        /// Prints sections of one kind across the item chain, always calling ancestors at Middle
        /// with the automatic flag set. TransFooter and Footer print the item first and then its
        /// ancestors; other kinds print ancestors first and then the item. The item's own sections
        /// print only when it has sections of that kind, wrapped between a "BEFORE" notification
        /// and one at level -1. Trans kinds also need Counter above 0.
        /// </summary>
        private void RenderSectionWithParents(DataItem dataItem, DataSection.SectionKind type, WhereEnum position, bool automaticNewpPageForDelayedPrint)
        {
            if (dataItem.Parent != null)
            {
                if (type != DataSection.SectionKind.TransFooter && type != DataSection.SectionKind.Footer)
                {
                    RenderSectionWithParents(dataItem.Parent, type, WhereEnum.Middle, true);
                }
            }

            if (dataItem.Counter > 0 || type != DataSection.SectionKind.TransFooter && type != DataSection.SectionKind.TransHeader)
            {
                if (dataItem.Sections.Exists(s => s.Kind == type))
                {
                    NotifyGroupLevel(dataItem, (automaticNewpPageForDelayedPrint ? -3 : 0));
                    RenderSectionsOfType(dataItem, type, position);
                    NotifyGroupLevel(dataItem, -1);
                }
            }

            if (dataItem.Parent != null)
            {
                if (type == DataSection.SectionKind.TransFooter || type == DataSection.SectionKind.Footer)
                {
                    RenderSectionWithParents(dataItem.Parent, type, WhereEnum.Middle, true);
                }
            }
        }

        /// <summary>
        /// Raises "BEFORECLEAR" with level 0 for every item from the root down to dataItem.
        /// </summary>
        private void NotifyFooterLevel(DataItem dataItem)
        {
            if (dataItem.Parent != null)
            {
                NotifyFooterLevel(dataItem.Parent);
            }
            totalsHandler?.Invoke(dataItem.DataItemId, "BEFORECLEAR", 0);
        }
        /// <summary>
        /// Closes group output for the current page: notifies totals and, when the page has
        /// content, prints Footer sections and TransFooter sections (the latter unless first pass
        /// or automatic). It then ends the page with a manual StartNewPage. skipPageIncrement is
        /// saved and put back if it was set, because printing footers runs ProcessSection, which
        /// clears it.
        /// </summary>
        private void EndGroup(DataItem dataItem, bool automaticNewpPageForDelayedPrint)
        {
            NotifyFooterLevel(dataItem);

            if (currentY != 0 || automaticNewpPageForDelayedPrint && dataItem.HasFooter)
            {
                var headerCache = skipPageIncrement;

                if (!isFirstPass && !automaticNewpPageForDelayedPrint)
                    RenderSectionWithParents(dataItem, DataSection.SectionKind.TransFooter, WhereEnum.Middle, false);
                RenderSectionWithParents(dataItem, DataSection.SectionKind.Footer,
                    automaticNewpPageForDelayedPrint ? WhereEnum.Last : WhereEnum.Middle, false);
                if (headerCache)
                    skipPageIncrement = headerCache;
            }
            StartNewPage(dataItem, false);
        }
        /// <summary>
        /// Performs a page break with headers. isPrintingHeader blocks re-entry, since printing
        /// sections calls ReserveSpace, which can call this method again; spreadsheet output breaks
        /// only when beforeSections is true. The method ends the group and page and queues the
        /// watermark. It then clears IsMerged on every section of every item so they can print on
        /// the new page. Finally it prints Header sections and, after the first pass, TransHeader
        /// sections.
        /// </summary>
        private void PrintPageHeader(DataItem dataItem, bool beforeSections)
        {
            if (!isPrintingHeader && (!Printer.IsSpreadsheetOutput() || beforeSections))
            {
                isPrintingHeader = true;
                EndGroup(dataItem, false);

                WriteWatermark(false);
                foreach (DataItem item in DataItems.Values)
                {
                    foreach (DataSection section in item.Sections)
                        section.IsMerged = false;
                }
                RenderSectionWithParents(dataItem, DataSection.SectionKind.Header, WhereEnum.Middle, false);
                if (!isFirstPass)
                    RenderSectionWithParents(dataItem, DataSection.SectionKind.TransHeader, WhereEnum.Middle, false);
                isFirstPass = false;

                isPrintingHeader = false;
            }
        }

        /// <summary>
        /// For items with PrintOrders, writes a group total for each level Env returns, in that
        /// order.
        /// </summary>
        private void PrintGroupTotals(DataItem dataItem)
        {
            if (dataItem.PrintOrders != null)
            {

                foreach (int level in Env.GetTotalLevels(dataItem.DataItemId, dataItem.PrintOrders))
                    WriteGroupTotal(dataItem, level);
                Debug.WriteDefaultGroupTotal(dataItem.DataItemId);
            }
        }

        /// <summary>
        /// Finishes totals for an item. With a totals handler it either clears pending totals
        /// (clearPending) or raises "BEFORECLEAR", then links the totals, prints them and raises
        /// the totals event with -2. Without a handler it only prints them.
        /// </summary>
        private void CompleteGroupTotals(DataItem dataItem, bool clearPending)
        {
            if (totalsHandler != null)
            {
                if (clearPending)
                    dataItem.ClearPendingTotals();
                else
                    totalsHandler(dataItem.DataItemId, "BEFORECLEAR", 0);
                dataItem.LinkTotals();
                PrintGroupTotals(dataItem);
                RaiseTotalsEvent(dataItem, -2);
                return;
            }
            PrintGroupTotals(dataItem);
        }
        #endregion

        /// <summary>
        /// Returns the named attribute's value, or null when the node lacks it.
        /// </summary>
        private string GetXmlAttribute(XmlNode node, string name)
        {
            XmlNode attribute = node.Attributes.GetNamedItem(name);
            if (attribute != null)
                return attribute.Value;
            return null;
        }

        /// <summary>
        /// Reads a float attribute given in inches and returns millimetres (25.4 mm per inch), so
        /// "2" gives 50.8. The attribute must exist: GetNamedItem returns null for a missing one,
        /// and reading its Value then throws.
        /// </summary>
        private float ParseXmlInches(XmlNode node, string name, string context)
        {
            return Utils.ParseFloat(name, node.Attributes.GetNamedItem(name).Value, context) * 25.4f;
        }
    }
}
