/*
 * Prints report sections band by band and builds table controls from layout XML, all on one shared
 * `Report` instance. On the printing side, `PrintSection` emits one band and advances the shared
 * vertical cursor `currentRowY`. `PrintBands` picks which bands of an area to print from the
 * item's position, and `PrintBandWithParents` walks the data-item hierarchy. `StartNewPage`,
 * `EndGroup` and `FinishPage` handle a page break as a fixed sequence: footers, page close,
 * repeat-flag reset, headers. Flags such as `Output`, `isOutputEnabled`, `isFirstPage` and
 * `isLocked` carry state between these calls, so their order matters. On the layout side, XML
 * attributes are parsed into prefixed `AttributeBag` entries, and `LoadTable` turns row and column
 * nodes into nested controls scaled by relative sizes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace AlveZa
{
    public partial class Report
    {
        /// <summary>
        /// Subscriptions use a compare-exchange loop instead of a lock, so concurrent add or remove
        /// calls cannot overwrite each other's change to `preSectionHandlers`.
        /// </summary>
        public event OnWriteEventHandler OnPreSection
        {
            add
            {
                // Snapshot of the current invocation list; the loop retries from whatever value
                // another thread left behind.
                OnWriteEventHandler current = preSectionHandlers;
                OnWriteEventHandler previous;
                do
                {
                    previous = current;
                    OnWriteEventHandler combined = (OnWriteEventHandler)Delegate.Combine(previous, value);
                    // `CompareExchange` stores `combined` only if the field still equals
                    // `previous`, and returns the value it actually found; a mismatch means
                    // another thread won the race, so the loop rebuilds from that value.
                    current = Interlocked.CompareExchange(ref preSectionHandlers, combined, previous);
                } while (current != previous);
            }
            remove
            {
                OnWriteEventHandler current = preSectionHandlers;
                OnWriteEventHandler previous;
                do
                {
                    previous = current;
                    // `Delegate.Remove` returns the list unchanged when `value` is not subscribed,
                    // and null when the last handler goes, so the exchange then writes null.
                    OnWriteEventHandler reduced = (OnWriteEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref preSectionHandlers, reduced, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Same lock-free add/remove pattern as `OnPreSection`, applied to `postSectionHandlers`.
        /// </summary>
        public event OnWriteEventHandler OnPostSection
        {
            add
            {
                OnWriteEventHandler current = postSectionHandlers;
                OnWriteEventHandler previous;
                do
                {
                    previous = current;
                    OnWriteEventHandler combined = (OnWriteEventHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref postSectionHandlers, combined, previous);
                } while (current != previous);
            }
            remove
            {
                OnWriteEventHandler current = postSectionHandlers;
                OnWriteEventHandler previous;
                do
                {
                    previous = current;
                    OnWriteEventHandler reduced = (OnWriteEventHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref postSectionHandlers, reduced, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Emits one band for a data item: it notifies listeners, runs the group script and the
        /// title step, then writes a new-page record when needed, the section start, the band's
        /// controls and the section end, advancing `currentRowY`. `Output` gates every step after
        /// the title, and the printed flags it sets drive the footer cascade at the end.
        /// </summary>
        private void PrintSection(DataItem item, DataBand band, WhereEnum where)
        {
            // `Output` is reset for every section; only the title step below can switch it off
            // within this method, and the later steps all test it.
            Output = true;
            Debug.WriteSectionStart(item.DataItemId, band.Name4);
            if (writeHandlerOne != null)
            {
                writeHandlerOne.Invoke(item.DataItemId, band.Name4);
            }
            if (preSectionHandlers != null)
            {
                preSectionHandlers.Invoke(item.DataItemId, band.Name4);
            }
            if (band.Group != null)
            {
                ExecuteScript(band.Group, null);
            }
            if (Output && band.Title != null)
            {
                // The result of this call becomes `Output`, so a title that reports false
                // suppresses the body, the row advance and the printed flags for this section.
                Output = this.op(ref band.Title, item.DataItemId, band.Name4, band.IsBreaking, null);
            }
            if (Output)
            {
                this.op(item, band, where, band.Width4);
            }
            // Post-section listeners run even when `Output` is false, unlike the emitting steps
            // around them.
            postSectionHandlers?.Invoke(item.DataItemId, band.Name4);
            if (Output)
            {
                float previousY = currentRowY;
                // `(item.Sequence + 1) % 2 == 1` is true for even sequences: Sequence 0 gives 1 %
                // 2 = 1, true; Sequence 1 gives 0, false. This yields an alternating flag per row.
                float height = this.op(item.DataItemId, band, (item.Sequence + 1) % 2 == 1, band.IsBreaking);
                float bottom = this.op(item, band, where, band.Width4 - band.Height3 + height);
                // `offset` is how far the returned bottom lies below the cursor before it is
                // moved; it is passed to the control output call so controls are shifted by the
                // same amount.
                float offset = bottom - currentRowY;
                currentRowY = bottom;
                // A zero cursor, either before or after this section, means a page was closed or
                // nothing is on it yet, so a `tNewPage` record is written ahead of the section
                // start.
                if (currentRowY == 0f || previousY == 0f)
                {
                    this.op(new tNewPage(item.DataItemId, copyCount, Printer.Landscape, false));
                }
                // Top-level items have no parent, so the start record carries null as the parent
                // id.
                this.op(new tStartSection(item.DataItemId, item.Parent == null ? null : item.Parent.DataItemId, band.Name4, currentRowY, where));
                this.op(item.DataItemId, band.Name4, band.Controls, (item.Sequence + 1) % 2 == 1, offset, band.IsBreaking);
                // `&&` binds tighter than `||`. With `Height3` = 20, a measured height of 25 on a
                // band with `HasGroup` advances 25. A height of 15 on a band with `ShowCaption`
                // advances 15. Every other case advances the nominal 20.
                currentRowY += band.HasGroup && height > band.Height3 || band.ShowCaption && height < band.Height3 ? height : band.Height3;
                this.op(new tEndSection(currentRowY));
                // A printed section marks its item and every ancestor, which later lets the break
                // branch below and other callers see that output happened.
                item.IsPrinted = true;
                for (DataItem parent = item.Parent; parent != null; parent = parent.Parent)
                {
                    parent.IsPrinted = true;
                }
            }
            // Excel output skips this. For other formats, a breaking band that printed flushes the
            // trans-footer and then the footer of each ancestor, starting at the nearest parent.
            if (Printer.outputType != ExportFormat.Excel && band.HasBreak && item.IsPrinted)
            {
                for (DataItem parent = item.Parent; parent != null; parent = parent.Parent)
                {
                    PrintBands(parent, DataBand.BandArea.TransFooter, WhereEnum.Default);
                    PrintBands(parent, DataBand.BandArea.Footer, WhereEnum.Default);
                }
            }
            Debug.WriteOutputSection(Output, currentRowY);
            // Cleared after every section; `FinishPage` reads this flag to decide whether
            // `copyCount` is incremented.
            isOutputEnabled = false;
        }

        /// <summary>
        /// Prints the group-header bands once per group id queued on the item. A new page comes
        /// first when the item asks for one per group and is not at sequence 0.
        /// </summary>
        private void PrintGroupHeaders(string dataItemId)
        {
            DataItem item = dataItems[dataItemId];
            foreach (int group in item.TotalsCausedByIds)
            {
                if (item.NewPagePerGroup && item.Sequence > 0)
                {
                    StartNewPage(item, false);
                }
                currentGroup = group;
                // `currentGroup` and `dataOverride` are set before printing so the header bands
                // render that group's text. `currentGroup` returns to 0 afterwards.
                dataOverride = Bridge.GetFieldText(dataItemId, currentGroup);
                PrintBands(item, DataBand.BandArea.GroupHeader, WhereEnum.Default);
                currentGroup = 0;
            }
            // Emptying the queue keeps the same group headers from being printed again on the next
            // call.
            item.TotalsCausedByIds.Clear();
        }

        /// <summary>
        /// Sums `Height3` over the item's `GroupFooter` bands and returns 0 when there are none;
        /// for example, footers of 5 and 7 give 12.
        /// </summary>
        private float GetGroupFooterHeight(string dataItemId)
        {
            DataItem item = GetDataItem(dataItemId);
            float height = 0f;
            foreach (DataBand band in item.TotalLines)
            {
                if (band.Kind == DataBand.BandArea.GroupFooter)
                {
                    height += band.Height3;
                }
            }
            return height;
        }

        /// <summary>
        /// Prints the item's bands of one area, filtered by position within the data. Each visible
        /// band prints at most once until `StartNewPage` clears the `Repeat2` flags.
        /// </summary>
        private void PrintBands(DataItem item, DataBand.BandArea area, WhereEnum where)
        {
            // Default resolves to First for the item's first record (`Sequence` 0) and to Middle
            // for any later one.
            if (where == WhereEnum.Default)
            {
                where = item.Sequence > 0 ? WhereEnum.Middle : WhereEnum.First;
            }
            foreach (DataBand band in item.TotalLines.Where(band => band.Kind == area))
            {
                bool print = false;
                // `KeepTogether` bands skip the position filter entirely.
                if (band.KeepTogether)
                {
                    print = true;
                }
                else
                {
                    // Middle excludes `Header` and `Footer` bands, First excludes `Footer`, and
                    // Last excludes `Header`; any other position leaves `print` false.
                    switch (where)
                    {
                        case WhereEnum.Middle:
                            print = band.Kind != DataBand.BandArea.Header && band.Kind != DataBand.BandArea.Footer;
                            break;
                        case WhereEnum.First:
                            print = band.Kind != DataBand.BandArea.Footer;
                            break;
                        case WhereEnum.Last:
                            print = band.Kind != DataBand.BandArea.Header;
                            break;
                    }
                }
                if (print)
                {
                    // Invisible bands pass every time; visible bands pass only while `Repeat2` is
                    // false, and setting it afterwards blocks them until the next page reset.
                    if (!band.IsVisible || !band.Repeat2)
                    {
                        PrintSection(item, band, where);
                        band.Repeat2 = true;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the current page only when something was written (`currentRowY` non-zero).
        /// Resetting the cursor to 0 makes the next `PrintSection` emit a `tNewPage` record.
        /// </summary>
        private void FinishPage(DataItem item, bool newPage)
        {
            if (currentRowY != 0f)
            {
                ShowPageMessage(currentPageNo);
                currentRowY = 0f;
                // A `tTrialMode` record is appended when `TrialMode` or either of the two checks
                // is set.
                if (TrialMode || ahf() || ahg())
                {
                    this.op(new tTrialMode(TrialMode, ahf(), agv(), ahg(), agz(), ahc(), ahe()));
                }
                // If output happened since the last section reset, the flag is consumed; otherwise
                // `copyCount` grows by one and is carried into the next `tNewPage` record.
                if (isOutputEnabled)
                {
                    isOutputEnabled = false;
                }
                else
                {
                    copyCount++;
                }
                // The page record is only written here when the caller asked for a new page;
                // otherwise `PrintSection` writes one when the next section starts.
                if (newPage)
                {
                    this.op(new tNewPage(item.DataItemId, copyCount, Printer.Landscape, newPage));
                }
            }
        }

        /// <summary>
        /// Closes the last page using the final entry of `dataItems` in enumeration order, so
        /// `dataItems` must not be empty. It then makes three `PaperSource` calls with page and
        /// copy values read from `Bridge`.
        /// </summary>
        private void FinishReport()
        {
            FinishPage(dataItems.Values.ElementAt(dataItems.Count - 1), true);
            Printer.PaperSource(Bridge.ReadLastPageNumber(), 1);
            Printer.PaperSource(Bridge.ReadNumberOfCopies(), -1);
            Printer.PaperSource(Bridge.ReadFirstPageNumber(), 0);
        }

        /// <summary>
        /// Does not break the page itself; it only sets `isTotalsPending`, and only when the
        /// current page already has content.
        /// </summary>
        public void NewPage()
        {
            if (currentRowY != 0f)
            {
                isTotalsPending = true;
            }
        }

        /// <summary>
        /// Setting `isFirstPage` makes the next break skip the trans-footer in `EndGroup` and the
        /// trans-header in `StartNewPage`.
        /// </summary>
        public void NewPageWithoutTransportTotals()
        {
            isFirstPage = true;
            NewPage();
        }

        /// <summary>
        /// Recurses to the root before invoking, so `totalsHandler` hears the outermost ancestor
        /// first. A level of 0 is passed to ancestors as -3, while other levels pass unchanged. For
        /// example, level 0 on a grandchild gives root -3, parent -3, item 0.
        /// </summary>
        private void RaiseTotalsEvent(DataItem item, int level)
        {
            if (item.Parent != null)
            {
                RaiseTotalsEvent(item.Parent, level == 0 ? -3 : level);
            }
            totalsHandler?.Invoke(item.DataItemId, StringDecryptor.dg(1314583227), level);
        }

        /// <summary>
        /// Prints an area for the item and its ancestors, with ancestors always at Middle.
        /// Non-footer areas print outermost first, while `TransFooter` and `Footer` print the item
        /// first and then walk outward.
        /// </summary>
        private void PrintBandWithParents(DataItem item, DataBand.BandArea area, WhereEnum where)
        {
            if (item.Parent != null && area != DataBand.BandArea.TransFooter && area != DataBand.BandArea.Footer)
            {
                PrintBandWithParents(item.Parent, area, WhereEnum.Middle);
            }
            // Transport areas (`TransHeader`/`TransFooter`) are skipped while the item is still at
            // its first record; all other areas print at any sequence.
            if (item.Sequence > 0 || area != DataBand.BandArea.TransFooter && area != DataBand.BandArea.TransHeader)
            {
                // When a band of this area exists, totals events bracket the printing, with level
                // 0 before and -1 after.
                if (item.TotalLines.Exists(band => band.Kind == area))
                {
                    RaiseTotalsEvent(item, 0);
                    PrintBands(item, area, where);
                    RaiseTotalsEvent(item, -1);
                }
            }
            if (item.Parent != null)
            {
                if (area == DataBand.BandArea.TransFooter || area == DataBand.BandArea.Footer)
                {
                    PrintBandWithParents(item.Parent, area, WhereEnum.Middle);
                }
            }
        }

        /// <summary>
        /// Notifies `totalsHandler` of a group end for every level, outermost ancestor first, all
        /// with level 0.
        /// </summary>
        private void RaiseGroupEnd(DataItem item)
        {
            if (item.Parent != null)
            {
                RaiseGroupEnd(item.Parent);
            }
            totalsHandler?.Invoke(item.DataItemId, StringDecryptor.dg(1314583209), 0);
        }

        /// <summary>
        /// Ends the current page for an item. Group-end notifications are always sent, but footers
        /// are printed only when the page has content. `FinishPage` then closes the page.
        /// </summary>
        private void EndGroup(DataItem item, bool newPage)
        {
            RaiseGroupEnd(item);
            if (currentRowY != 0f)
            {
                // `PrintSection` clears `isOutputEnabled`, so a true value is saved and restored;
                // `FinishPage` then consumes it instead of incrementing `copyCount`.
                bool outputEnabled = isOutputEnabled;
                // `TransFooter` is left out on the first page or after
                // `NewPageWithoutTransportTotals` set `isFirstPage`.
                if (!isFirstPage)
                {
                    PrintBandWithParents(item, DataBand.BandArea.TransFooter, WhereEnum.Middle);
                }
                PrintBandWithParents(item, DataBand.BandArea.Footer, WhereEnum.Middle);
                if (outputEnabled)
                {
                    isOutputEnabled = outputEnabled;
                }
            }
            FinishPage(item, newPage);
        }

        /// <summary>
        /// Performs a full page break: end group and close the page, clear every band's `Repeat2`,
        /// then print headers and trans-headers. `isLocked` makes any nested call during this
        /// sequence a no-op.
        /// </summary>
        private void StartNewPage(DataItem item, bool newPage)
        {
            if (!isLocked)
            {
                isLocked = true;
                EndGroup(item, newPage);
                // Clearing `Repeat2` on every band of every item lets `PrintBands` print those
                // bands again on the new page.
                foreach (DataItem dataItem in dataItems.Values)
                {
                    foreach (DataBand band in dataItem.TotalLines)
                    {
                        band.Repeat2 = false;
                    }
                }
                PrintBandWithParents(item, DataBand.BandArea.Header, WhereEnum.Middle);
                if (!isFirstPage)
                {
                    // The first break after `isFirstPage` was set prints no trans-header; clearing
                    // the flag lets later breaks print one.
                    PrintBandWithParents(item, DataBand.BandArea.TransHeader, WhereEnum.Middle);
                }
                isFirstPage = false;
                isLocked = false;
            }
        }

        /// <summary>
        /// With a `totalsHandler`, the item's totals are either reset or announced as a group end,
        /// then updated, written and fired at level -2. Without a handler, only the group-totals
        /// write happens, and no reset or update takes place.
        /// </summary>
        private void CloseDataItem(DataItem item, bool reset)
        {
            if (totalsHandler != null)
            {
                if (reset)
                {
                    item.ResetCurrentTotals();
                }
                else
                {
                    totalsHandler.Invoke(item.DataItemId, StringDecryptor.dg(1314583209), 0);
                }
                item.UpdateTotals();
                if (item.fieldIds != null)
                {
                    Bridge.GetDataItem2(item.DataItemId).WriteGroupTotals(item.fieldIds);
                    Debug.WriteGroupTotalDefault(item.DataItemId);
                }
                FireTotals(item, -2);
                return;
            }
            if (item.fieldIds != null)
            {
                Bridge.GetDataItem2(item.DataItemId).WriteGroupTotals(item.fieldIds);
                Debug.WriteGroupTotalDefault(item.DataItemId);
            }
        }

        /// <summary>
        /// Returns null when the attribute is absent rather than throwing.
        /// </summary>
        private string GetAttributeValue(XmlNode node, string name)
        {
            XmlNode attribute = node.Attributes.GetNamedItem(name);
            if (attribute != null)
            {
                return attribute.Value;
            }
            return null;
        }

        /// <summary>
        /// Unlike `GetAttributeValue`, this requires the attribute to exist. It multiplies the
        /// parsed number by 25.4, so 2 becomes 50.8.
        /// </summary>
        private float GetAttributeMillimeters(XmlNode node, string name, string context)
        {
            return Utils.ParseFloat(name, node.Attributes.GetNamedItem(name).Value, context) * 25.4f;
        }

        /// <summary>
        /// Parses a comma-separated font value; when a prefix is given, the raw value is stored
        /// under the prefixed name instead. Leading parts up to the first part matching the size
        /// pattern form the font name. The size part drops its last two characters, and the parts
        /// after it are style keywords. For example, parts A, B, S, X give name A+separator+B, size
        /// from S, and X checked as a style.
        /// </summary>
        private static void ParseFontAttribute(AttributeBag bag, XmlAttribute attribute, string prefix)
        {
            if (prefix != string.Empty)
            {
                bag.AddEntry(prefix + attribute.Name, attribute.Value);
                return;
            }
            string[] parts = attribute.Value.Split(new char[] { ',' });
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim();
            }
            string fontName = string.Empty;
            int index = 0;
            for (; index < parts.Length; index++)
            {
                if (Regex.IsMatch(parts[index], StringDecryptor.dg(1314583203)))
                {
                    string fontSize = parts[index].Substring(0, parts[index].Length - 2);
                    // Size and name are stored only when they differ from the `Printing` defaults,
                    // so default fonts add no entries.
                    if (fontSize != Printing.DefaultFontSize.ToString())
                    {
                        bag.AddEntry(prefix + StringDecryptor.dg(1314557629), fontSize);
                    }
                    break;
                }
                if (index != 0)
                {
                    fontName += StringDecryptor.dg(1314579656);
                }
                fontName += parts[index];
            }
            if (fontName != Printing.DefaultFontName)
            {
                bag.AddEntry(prefix + StringDecryptor.dg(1314557646), fontName);
            }
            // Steps past the size part. If no part matched, `index` is already past the end and no
            // styles are read.
            index++;
            for (; index < parts.Length; index++)
            {
                // The marker check is case-insensitive, but the comparisons that follow are exact,
                // so a style keyword must match in case.
                if (parts[index].ToLower().StartsWith(StringDecryptor.dg(1314583174)))
                {
                    parts[index] = parts[index].Substring(6);
                }
                string style = parts[index];
                if (style == StringDecryptor.dg(1314558237))
                {
                    bag.AddEntry(prefix + StringDecryptor.dg(1314557612), StringDecryptor.dg(1314583757));
                }
                else if (style == StringDecryptor.dg(1314558455))
                {
                    bag.AddEntry(prefix + StringDecryptor.dg(1314557603), StringDecryptor.dg(1314583757));
                }
                else if (style == StringDecryptor.dg(1314585979))
                {
                    bag.AddEntry(prefix + StringDecryptor.dg(1314557580), StringDecryptor.dg(1314583757));
                }
                else if (style == StringDecryptor.dg(1314558215))
                {
                    bag.AddEntry(prefix + StringDecryptor.dg(1314556280), StringDecryptor.dg(1314583757));
                }
            }
        }

        /// <summary>
        /// Stores one XML attribute into the bag according to its name. Some names are skipped,
        /// some need a `Bridge` or a non-empty prefix, and font, shape, split and four-value names
        /// are converted. Any other name is stored raw under `prefix + name`.
        /// </summary>
        private void ParseStyleAttribute(AttributeBag bag, XmlAttribute attribute, string prefix, Utils.Unit unit, string stripPrefix)
        {
            // `stripPrefix` is removed from the name unless it is null or equals the whole name.
            string name = stripPrefix == null || attribute.Name == stripPrefix ? attribute.Name : attribute.Name.Replace(stripPrefix, string.Empty);

            if (name == StringDecryptor.dg(1314556848))
            {
                if (Bridge != null)
                {
                    bag.AddEntry(prefix + name, attribute.Value);
                }
                return;
            }
            // attributes handled elsewhere
            if (name == StringDecryptor.dg(1314585963) || name == StringDecryptor.dg(1314585944) || name == StringDecryptor.dg(1314585938) ||
                name == StringDecryptor.dg(1314585924) || name == StringDecryptor.dg(1314585912) || name == StringDecryptor.dg(1314585892))
            {
                return;
            }
            if (name == StringDecryptor.dg(1314556002))
            {
                if (prefix != string.Empty)
                {
                    bag.AddEntry(prefix + name, attribute.Value);
                }
                return;
            }
            if (name == StringDecryptor.dg(1314558887))
            {
                ParseFontAttribute(bag, attribute, prefix);
                return;
            }
            if (name == StringDecryptor.dg(1314556186) || name == StringDecryptor.dg(1314556170) || name == StringDecryptor.dg(1314556423))
            {
                bag.AddEntry(prefix + name, attribute.Value);
                return;
            }
            if (name == StringDecryptor.dg(1314556312))
            {
                // `Enum.Parse` needs a valid `ShapeType` name, and its numeric value indexes
                // `PropertyName.ShapeTypes`.
                bag.AddEntry(prefix + name, PropertyName.ShapeTypes[(int)Enum.Parse(typeof(ShapeType), attribute.Value)]);
                return;
            }
            // Splits the value before its first uppercase letter after position 0, so "abCd" gives
            // "Cd" and "ab". The two entries are stored without the prefix.
            if (name == StringDecryptor.dg(1314585878) || name == StringDecryptor.dg(1314585862))
            {
                string value = attribute.Value;
                int split = 1;
                for (; split < value.Length; split++)
                {
                    if (char.IsUpper(value[split]))
                    {
                        break;
                    }
                }
                bag.AddEntry(StringDecryptor.dg(1314556218), value.Substring(split));
                bag.AddEntry(StringDecryptor.dg(1314556202), value.Substring(0, split));
                return;
            }
            if (name == StringDecryptor.dg(1314586106))
            {
                // The value must hold four comma-separated entries. Entries equal to the skip
                // marker are left out, and the rest are converted by `ParseUnit` and written with
                // invariant culture. These are the same four keys that `ScaleObject` checks before
                // adding padding.
                string[] values = attribute.Value.Split(new char[] { ',' });
                if (values[0] != StringDecryptor.dg(1314556657))
                {
                    bag.AddEntry(prefix + StringDecryptor.dg(1314556138), Utils.ParseUnit(StringDecryptor.dg(1314556138), values[0], unit, string.Empty).ToString(CultureInfo.InvariantCulture));
                }
                if (values[1] != StringDecryptor.dg(1314556657))
                {
                    bag.AddEntry(prefix + StringDecryptor.dg(1314556116), Utils.ParseUnit(StringDecryptor.dg(1314556116), values[1], unit, string.Empty).ToString(CultureInfo.InvariantCulture));
                }
                if (values[2] != StringDecryptor.dg(1314556657))
                {
                    bag.AddEntry(prefix + StringDecryptor.dg(1314556103), Utils.ParseUnit(StringDecryptor.dg(1314556103), values[2], unit, string.Empty).ToString(CultureInfo.InvariantCulture));
                }
                if (values[3] != StringDecryptor.dg(1314556657))
                {
                    bag.AddEntry(prefix + StringDecryptor.dg(1314556080), Utils.ParseUnit(StringDecryptor.dg(1314556080), values[3], unit, string.Empty).ToString(CultureInfo.InvariantCulture));
                }
                return;
            }
            bag.AddEntry(prefix + name, attribute.Value);
        }

        /// <summary>
        /// Reads a style name from `attributes` under `key` and returns that named layout bag. It
        /// falls back when the key is missing or no layout has that name.
        /// </summary>
        private static AttributeBag ResolveStyle(ReportLayout layout, AttributeBag attributes, string key, AttributeBag fallback)
        {
            string styleName;
            AttributeBag style;
            if (attributes.TryGetValue(key, out styleName) && layout.LayoutsByName.TryGetValue(styleName, out style))
            {
                return style;
            }
            return fallback;
        }

        /// <summary>
        /// Copies entries from `source` that the target lacks, except one excluded key; a null
        /// source does nothing. Because existing keys win, the order of successive merges sets
        /// priority.
        /// </summary>
        private static void MergeAttributes(AttributeBag target, AttributeBag source)
        {
            if (source != null)
            {
                foreach (KeyValuePair<string, string> entry in source)
                {
                    if (entry.Key != StringDecryptor.dg(1314555917) && !target.ContainsKey(entry.Key))
                    {
                        target.AddEntry(entry.Key, entry.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Converts relative sizes into a real geometry. `OffsetX` is scaled by
        /// `columnSize`/`totalWidth` and `OffsetY` by `rowSize`/`totalSize`. For example, `OffsetX`
        /// 100 with sizes 1 of 4 becomes 25. `X` is then shifted by the running column offset.
        /// </summary>
        private void ScaleObject(ControlInfo control, float columnSize, float totalWidth, float rowSize, float totalSize, float offset, int rowCount)
        {
            control.OffsetX *= columnSize / totalWidth;
            control.X += offset;
            // Top and bottom padding grow by 1 unless the control has a value for the
            // corresponding key.
            if (control.wh(StringDecryptor.dg(1314556138)) == null)
            {
                control.PaddingTop++;
            }
            if (control.wh(StringDecryptor.dg(1314556116)) == null)
            {
                control.PaddingBottom++;
            }
            control.OffsetY *= rowSize / totalSize;
            control.BaseHeight = control.OffsetY;
            // The extra half unit of left padding applies only to tables with more than one row.
            if (rowCount > 1 && control.wh(StringDecryptor.dg(1314556103)) == null)
            {
                control.PaddingLeft += 0.5f;
            }
        }

        /// <summary>
        /// Builds table controls from row and column XML. Rows and cells are first collected with
        /// relative sizes. Then a container control is added to the band, with one row control per
        /// row and, per cell, optional linked and sibling controls plus the value control, each
        /// scaled into place.
        /// </summary>
        private void LoadTable(ReportLayout layout, string name, XmlNodeList nodes, string sectionName, string areaName, PointF location, SizeF size, AttributeBag attributes)
        {
            DataBand band = FindDataField(sectionName, areaName);
            // Table-level default styles; these are the last fallback after the cell's and the
            // row's own style references.
            AttributeBag defaultValueStyle = ResolveStyle(layout, attributes, StringDecryptor.dg(1314586088), null);
            AttributeBag defaultSiblingStyle = ResolveStyle(layout, attributes, StringDecryptor.dg(1314586072), null);
            AttributeBag defaultLinkedStyle = ResolveStyle(layout, attributes, StringDecryptor.dg(1314586059), null);

            // iterate rows - table definition
            foreach (XmlNode xmlRow in nodes)
            {
                // Only child elements with the row-list name are read; each one yields its own
                // container, and `totalSize` is summed within it.
                if (xmlRow.Name == StringDecryptor.dg(1314586039) && xmlRow.ChildNodes != null)
                {
                    float totalSize = 0f;
                    List<ColumnGroup> rows = new List<ColumnGroup>();

                    // loop through row
                    foreach (XmlNode xmlValue in xmlRow.ChildNodes)
                    {
                        List<ControlItem> cells = new List<ControlItem>();
                        float relativeRowSize = 0f;
                        string valueText = null;
                        AttributeBag rowProperties = new AttributeBag();

                        // get default Row properties
                        foreach (XmlAttribute attribute in xmlValue.Attributes)
                        {
                            string attributeName = attribute.Name;
                            if (attributeName == StringDecryptor.dg(1314556002))
                            {
                                valueText = attribute.Value;
                            }
                            else if (attributeName == StringDecryptor.dg(1314585963))
                            {
                                // A row without a size attribute adds 0, which later gives it zero
                                // height.
                                relativeRowSize = Utils.ParseFloat(StringDecryptor.dg(1314585963), attribute.Value, string.Empty);
                                totalSize += relativeRowSize;
                            }
                            else
                            {
                                ParseStyleAttribute(rowProperties, attribute, string.Empty, layout.ReportUnit, null);
                            }
                        }

                        // get column properties
                        if (xmlValue.ChildNodes != null)
                        {
                            foreach (XmlNode xmlRowValue in xmlValue.ChildNodes)
                            {
                                if (xmlRowValue.Name == StringDecryptor.dg(1314586026) && xmlRowValue.ChildNodes != null)
                                {
                                    // loop through columns and get properties
                                    foreach (XmlNode xmlColumn in xmlRowValue.ChildNodes)
                                    {
                                        float relativeColumnSize = 0f;
                                        AttributeBag columnProperties = new AttributeBag();
                                        string controlText = null;
                                        // An explicit format attribute on a column takes
                                        // precedence, so the nested state nodes are only searched
                                        // when it is absent.
                                        bool hasFormat = false;

                                        foreach (XmlAttribute attribute in xmlColumn.Attributes)
                                        {
                                            string attributeName = attribute.Name;
                                            if (attributeName == StringDecryptor.dg(1314556002))
                                            {
                                                controlText = attribute.Value;
                                            }
                                            else if (attributeName == StringDecryptor.dg(1314585963))
                                            {
                                                relativeColumnSize = Utils.ParseFloat(StringDecryptor.dg(1314585963), attribute.Value, string.Empty);
                                            }
                                            else if (attributeName == StringDecryptor.dg(1314555942))
                                            {
                                                hasFormat = true;
                                                ParseStyleAttribute(columnProperties, attribute, string.Empty, layout.ReportUnit, null);
                                            }
                                            else
                                            {
                                                ParseStyleAttribute(columnProperties, attribute, string.Empty, layout.ReportUnit, null);
                                            }
                                        }

                                        if (!hasFormat && xmlColumn.ChildNodes != null)
                                        {
                                            foreach (XmlNode node in xmlColumn.ChildNodes)
                                            {
                                                if (node.Name == StringDecryptor.dg(1314586014) && node.ChildNodes != null)
                                                {
                                                    foreach (XmlNode state in node.ChildNodes)
                                                    {
                                                        foreach (XmlAttribute attribute in state.Attributes)
                                                        {
                                                            if (attribute.Name == StringDecryptor.dg(1314585993))
                                                            {
                                                                columnProperties.AddEntry(StringDecryptor.dg(1314555942), attribute.Value);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // add column to a row
                                        cells.Add(new ControlItem(controlText, new RectangleF(location.X, location.Y, size.Width, size.Height), columnProperties, relativeColumnSize));
                                    }
                                }
                            }
                        }

                        // add row to a rows
                        rows.Add(new ColumnGroup(valueText, rowProperties, cells, relativeRowSize));
                    }

                    // create a container for a row
                    ControlInfo rowContainer = new ControlInfo(Printer, name, StringDecryptor.dg(1314583239), location.X, location.Y, size.Width, size.Height, attributes, false);
                    // The container is added without registration and then used as the parent of
                    // the row controls.
                    AddToBand(sectionName, areaName, rowContainer, false);

                    // loop through and create actual rows
                    foreach (ColumnGroup row in rows)
                    {
                        // set default relative values
                        float totalWidth = 0f;
                        // `columnOffset` accumulates scaled `OffsetX` so each cell starts where
                        // the previous one ended. For example, with scales 1 and 3 and a starting
                        // `OffsetX` of 200, the cells get 50 at offset 0 and 150 at offset 50.
                        float columnOffset = 0f;
                        foreach (ControlItem cell in row.Items)
                        {
                            totalWidth += cell.Scale;
                        }
                        // Row height is the table height times the row's share, so a 60-high table
                        // with rows sized 1 and 2 gives 20 and 40.
                        ControlInfo rowContent = new ControlInfo(Printer, row.Name2, StringDecryptor.dg(1314583245), location.X, location.Y, size.Width, size.Height * row.Width3 / totalSize, row.Style2, false);
                        // The key is removed after the row control is built, so the later merges
                        // of `row.Style2` into cell bags do not carry it.
                        if (row.Style2.ContainsKey(StringDecryptor.dg(1314556296)))
                        {
                            row.Style2.Remove(StringDecryptor.dg(1314556296));
                        }
                        band.AddSubControl(rowContainer, rowContent);

                        foreach (ControlItem cell in row.Items)
                        {
                            // Style choice for linked controls runs from cell, to row, to table
                            // default; a control is only created if one of them exists.
                            AttributeBag rowLinkedStyle = ResolveStyle(layout, row.Style2, StringDecryptor.dg(1314586059), null);
                            AttributeBag cellLinkedStyle = ResolveStyle(layout, cell.Properties, StringDecryptor.dg(1314586059), null);
                            if (cellLinkedStyle != null || rowLinkedStyle != null || defaultLinkedStyle != null)
                            {
                                // Merge order gives priority to cell properties, then the row
                                // style, then table attributes, then the chosen linked style.
                                AttributeBag linkedProperties = new AttributeBag((Dictionary<string, string>)cell.Properties);
                                MergeAttributes(linkedProperties, row.Style2);
                                MergeAttributes(linkedProperties, attributes);
                                MergeAttributes(linkedProperties, cellLinkedStyle ?? rowLinkedStyle ?? defaultLinkedStyle);
                                ControlInfo linkedControl = new ControlInfo(Printer, StringDecryptor.dg(1314585722) + cell.Text2, StringDecryptor.dg(1314585709), cell.Bounds.X, cell.Bounds.Y, cell.Bounds.Width, cell.Bounds.Height, linkedProperties, true);
                                ScaleObject(linkedControl, cell.Scale, totalWidth, row.Width3, totalSize, columnOffset, rows.Count);
                                band.AddLinkedControl(rowContent, linkedControl);
                            }

                            // Sibling controls follow the same cell, row, then table-default rule,
                            // with their own style key.
                            AttributeBag rowSiblingStyle = ResolveStyle(layout, row.Style2, StringDecryptor.dg(1314586072), null);
                            AttributeBag cellSiblingStyle = ResolveStyle(layout, cell.Properties, StringDecryptor.dg(1314586072), null);
                            if (cellSiblingStyle != null || rowSiblingStyle != null || defaultSiblingStyle != null)
                            {
                                AttributeBag siblingProperties = new AttributeBag((Dictionary<string, string>)cell.Properties);
                                MergeAttributes(siblingProperties, row.Style2);
                                MergeAttributes(siblingProperties, attributes);
                                MergeAttributes(siblingProperties, cellSiblingStyle ?? rowSiblingStyle ?? defaultSiblingStyle);
                                ControlInfo siblingControl = new ControlInfo(Printer, StringDecryptor.dg(1314585699) + cell.Text2, StringDecryptor.dg(1314585709), cell.Bounds.X, cell.Bounds.Y, cell.Bounds.Width, cell.Bounds.Height, siblingProperties, true);
                                ScaleObject(siblingControl, cell.Scale, totalWidth, row.Width3, totalSize, columnOffset, rows.Count);
                                band.AddSiblingControl(rowContent, siblingControl);
                            }

                            // Unlike the linked and sibling bags, the value control merges
                            // straight into `cell.Properties`. Its value style comes only from the
                            // row or the table default.
                            MergeAttributes(cell.Properties, row.Style2);
                            AttributeBag rowValueStyle = ResolveStyle(layout, row.Style2, StringDecryptor.dg(1314586088), null);
                            MergeAttributes(cell.Properties, attributes);
                            MergeAttributes(cell.Properties, rowValueStyle ?? defaultValueStyle);
                            ControlInfo valueControl = new ControlInfo(Printer, cell.Text2, StringDecryptor.dg(1314585709), cell.Bounds.X, cell.Bounds.Y, cell.Bounds.Width, cell.Bounds.Height, cell.Properties, true);
                            ScaleObject(valueControl, cell.Scale, totalWidth, row.Width3, totalSize, columnOffset, rows.Count);
                            // Only the value control advances `columnOffset`; linked and sibling
                            // controls reuse the same offset.
                            columnOffset += valueControl.OffsetX;
                            band.AddSubControl(rowContent, valueControl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects "x,y" with at least two parts, each converted from the given unit by
        /// `ParseUnit`.
        /// </summary>
        private PointF ParsePoint(XmlAttribute attribute, Utils.Unit unit)
        {
            PointF point = default(PointF);
            string[] values = attribute.Value.Split(new char[] { ',' });
            point.X = Utils.ParseUnit(StringDecryptor.dg(1314559952), values[0], unit, string.Empty);
            point.Y = Utils.ParseUnit(StringDecryptor.dg(1314559944), values[1], unit, string.Empty);
            return point;
        }

        /// <summary>
        /// Same "width,height" layout as `ParsePoint`, converted by `ParseUnit` per value.
        /// </summary>
        private SizeF ParseSize(XmlAttribute attribute, Utils.Unit unit)
        {
            SizeF result = default(SizeF);
            string[] values = attribute.Value.Split(new char[] { ',' });
            result.Width = Utils.ParseUnit(StringDecryptor.dg(1314585685), values[0], unit, string.Empty);
            result.Height = Utils.ParseUnit(StringDecryptor.dg(1314585677), values[1], unit, string.Empty);
            return result;
        }

        /// <summary>
        /// Flattens nested child nodes into one bag, with each level adding its node name plus a
        /// separator to the prefix. For example, child b under node a yields keys starting with a,
        /// separator, b, separator. Two attribute names are skipped at every level.
        /// </summary>
        private void ParseChildAttributes(ReportLayout layout, XmlNodeList nodes, AttributeBag bag, string prefix, Utils.Unit unit)
        {
            if (nodes != null)
            {
                foreach (XmlNode node in nodes)
                {
                    foreach (XmlAttribute attribute in node.Attributes)
                    {
                        string attributeName = attribute.Name;
                        if (attributeName != StringDecryptor.dg(1314585938) && attributeName != StringDecryptor.dg(1314585944))
                        {
                            ParseStyleAttribute(bag, attribute, prefix + node.Name + StringDecryptor.dg(1314554880), unit, null);
                        }
                    }
                    ParseChildAttributes(layout, node.ChildNodes, bag, prefix + node.Name + StringDecryptor.dg(1314554880), unit);
                }
            }
        }

        /// <summary>
        /// Lookup or add failures that raise `ArgumentException` are rethrown as a general
        /// `Exception`. Its formatted message names the control's section and the requested section
        /// and area.
        /// </summary>
        private void AddToBand(string sectionName, string areaName, ControlInfo control, bool register)
        {
            try
            {
                FindDataField(sectionName, areaName).AddControl(control, register);
            }
            catch (ArgumentException)
            {
                throw new Exception(string.Format(StringDecryptor.dg(1314585669), control.SectionName, sectionName, areaName));
            }
        }
    }
}
