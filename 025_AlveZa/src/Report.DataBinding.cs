/*
 * Extends the partial Report class with the parts that connect it to the NAV runtime. DataItem2
 * takes a NAV data item's column metadata and its three triggers away from NAV, so that group
 * headers, record printing and group totals are sent to the owning report around the NAV trigger
 * code. DataProvider finds the running NAV report object through reflection and reads request-form
 * values, data items and fields from it. Small holder classes carry band, control, page and column
 * layout data, while PrintState and BoxState open the binary stream that pages are written to or
 * read from. Each DataItem2 adds its columns to a dictionary supplied by the caller, so column
 * names must be unique across all data items that share that dictionary.
 */
namespace AlveZa
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Reflection;
	using System.Text;
	using Microsoft.Dynamics.Nav.Runtime;
	using Microsoft.Dynamics.Nav.Types;
	using Microsoft.Dynamics.Nav.Types.Metadata;

	/// <summary>
	/// Class representing report to the AlveZa report engine
	/// </summary>
	public partial class Report
	{
		/// <summary>
		/// Writes to the Windows Application event log under a fixed source name, creating the
		/// source first if it is not yet registered. Every exception is swallowed, including the
		/// one raised when the process lacks the rights to create a source, so logging cannot stop
		/// a report run.
		/// </summary>
		internal static void WriteEventLog(string message, EventLogEntryType eventLogEntryType, int eventID)
		{
			try
			{
				string source = "AlveZa";
				if (!System.Diagnostics.EventLog.SourceExists(source))
				{
					System.Diagnostics.EventLog.CreateEventSource(source, "Application");
				}
				System.Diagnostics.EventLog.WriteEntry(source, message, eventLogEntryType, eventID);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Looks up the caption/value for a given lookup field.
		/// </summary>
		/// <param name="DataItemPeriodExternalFieldName">The external name of the field try to perform lookup on.</param>
		/// <param name="LookupExternalFieldName">The external name of the field try display as lookup result.</param>
		/// <returns>String value of Name or Lookup if not found.</returns>
		public string Lookup(string DataItemPeriodExternalFieldName, string LookupExternalFieldName = "Name")
		{
			// Passes both names unchanged, together with false, straight to
			// Bridge.GetCaptionByCulture; when no second name is given, the Name field is used.
			return Bridge.GetCaptionByCulture(DataItemPeriodExternalFieldName, LookupExternalFieldName, false);
		}

		/// <summary>
		/// Generates a vCard for the Contact, Customer, Vendor referenced via <paramref name="DataItemPeriodExternalFieldName"/>.
		/// </summary>
		/// <param name="DataItemPeriodExternalFieldName">The field that holds the reference to a Contact, Customer or Vendor.</param>
		/// <returns>vCard contents</returns>
		public string vCard(string DataItemPeriodExternalFieldName)
		{
			// The result comes directly from Bridge.GetEnglishCaption for the given field name;
			// nothing further is added here.
			return Bridge.GetEnglishCaption(DataItemPeriodExternalFieldName);
		}

		/// <summary>
		/// Gets the Page caption, followed by Page No. / Page count..
		/// </summary>
		public string Page
		{
			// The text is built again on every read. With PageCaption "Page", PageNo 2 and
			// PageCount 5, the result is "Page : 2 / 5".
			get { return PageCaption + " : " + PageNo + " / " + PageCount; }
		}

		private string ResolveText(string text)
		{
			// Hands the text, together with the current values of GetWidth and GetHeight, to
			// LocaleHelper.dx and returns its result unchanged.
			return LocaleHelper.dx(text, GetWidth(), GetHeight());
		}

		/// <summary>
		/// Get a value indicating if the report has script errors
		///</summary>
		public bool HasScriptErrors => errorList != null;

		/// <summary>
		/// Pairs a band area with a predicate over DataBand, so bands can be chosen both by section
		/// and by a custom test.
		/// </summary>
		private sealed class BandFilter
		{
			public DataBand.BandArea Section;
			public Func<DataBand, bool> Predicate;
		}

		/// <summary>
		/// Holds one page's width, height, long offset and count, all set once through the
		/// constructor.
		/// </summary>
		private sealed class PageMetrics
		{
			public long Offset;
			public int Width2;
			public int Height2;
			public int Count;

			public PageMetrics(int width, int height, long offset, int count)
			{
				Width2 = width;
				Height2 = height;
				Offset = offset;
				Count = count;
			}
		}

		private sealed class KeyValueSetting
		{
			internal string Key;
			internal string Value;

			public KeyValueSetting(string setting)
			{
				// The split limit of 2 means only the first '=' separates key from value, so
				// "a=b=c" gives key "a" and value "b=c". A setting with no '=' yields a single
				// part, and reading parts[1] then throws IndexOutOfRangeException.
				string[] parts = setting.Split(new char[] { '=' }, 2);
				Key = parts[0];
				Value = parts[1];
			}

			public KeyValueSetting(string key, string value)
			{
				Key = key;
				Value = value;
			}

			public bool IsEnabled()
			{
				// Enabled only when Value equals the string returned by StringDecryptor.dg for
				// this constant, compared ordinally and case-sensitively by string ==.
				return Value == StringDecryptor.dg(1314583757);
			}
		}

		/// <summary>
		/// Selects bands by section area alone.
		/// </summary>
		private sealed class BandQuery
		{
			public DataBand.BandArea Section;
		}

		/// <summary>
		/// Reads a control's placement from its Properties dictionary: two integer offsets plus a
		/// start point and an end point, each converted to the requested unit by Utils.ParseUnit.
		/// </summary>
		private sealed class ControlBounds
		{
			public ControlInfo Control;
			public int Top2;
			public int Left2;
			public PointF Start;
			public PointF End2;

			public ControlBounds(ControlInfo control, Utils.Unit unit)
			{
				Control = control;
				// Substring(5) drops the first five characters before int.Parse. The property must
				// therefore hold a five-character prefix followed by an integer; a shorter or
				// non-numeric value throws.
				Top2 = int.Parse(control.Properties[StringDecryptor.dg(1314559787)].Substring(5));
				Left2 = int.Parse(control.Properties[StringDecryptor.dg(1314559771)].Substring(5));
				Start = ParsePoint(control.Properties[StringDecryptor.dg(1314559753)], unit);
				End2 = ParsePoint(control.Properties[StringDecryptor.dg(1314559991)], unit);
				float width = Utils.ParseUnit(StringDecryptor.dg(1314559971), control.Properties[StringDecryptor.dg(1314559971)], unit, string.Empty);
				// End2 is a PointF field, which is a struct, so this assignment changes the stored
				// point. The end X moves right by the parsed width.
				End2.X += width;
			}

			private PointF ParsePoint(string value, Utils.Unit unit)
			{
				PointF point = default(PointF);
				// The value needs at least one comma. The first part becomes X, the second becomes
				// Y, and any further parts are ignored; without a comma, parts[1] throws.
				string[] parts = value.Split(',');
				point.X = Utils.ParseUnit(StringDecryptor.dg(1314559952), parts[0], unit, string.Empty);
				point.Y = Utils.ParseUnit(StringDecryptor.dg(1314559944), parts[1], unit, string.Empty);
				return point;
			}
		}

		/// <summary>
		/// A named group of control items together with its style and width, all set once by the
		/// constructor.
		/// </summary>
		internal sealed class ColumnGroup
		{
			public string Name2;
			public AttributeBag Style2;
			public List<ControlItem> Items;
			public float Width3;

			public ColumnGroup(string name, AttributeBag style, List<ControlItem> items, float width)
			{
				Name2 = name;
				Style2 = style;
				Items = items;
				Width3 = width;
			}
		}

		/// <summary>
		/// Writer contract: WriteElement writes elements one at a time and Close2 ends the writing.
		/// PrintState is the implementation in this file.
		/// </summary>
		internal abstract class ReportWriterBase
		{
			internal abstract void WriteElement(tBase element);

			internal abstract void Close2();
		}

		/// <summary>
		/// A named, captioned column that collects raw values in the order they are added.
		/// ValueType only records the declared type; AddValue does not convert values to it.
		/// </summary>
		internal sealed class DataColumn
		{
			internal string Name3;
			internal string Caption2;
			public Type ValueType;
			internal List<object> Values = new List<object>();

			internal DataColumn(string name, string caption, string type)
			{
				this.Name3 = name;
				Caption2 = caption;

				// Only the exact strings "Integer" and "Date" map to Int32 and DateTime. Any other
				// name, including null or a different casing, falls through to Double.
				switch (type)
				{
					case "Integer": ValueType = typeof(Int32); break;
					case "Date": ValueType = typeof(DateTime); break;
					default: ValueType = typeof(Double); break;
				}
			}

			internal void AddValue(object value)
			{
				try
				{
					Values.Add(value);
				}
				catch
				{
					Values.Add(0.0);
				}
			}
		}

		/// <summary>
		/// Wraps a NAV data item. It removes the column list from the NAV metadata so NAV returns
		/// no columns, keeps those columns for this engine, and replaces the three NAV triggers
		/// with its own methods. Those methods still call the saved triggers and also report group
		/// events to Owner.
		/// </summary>
		internal sealed class DataItem2 : DataItemBase
		{
			internal int Index;
			private PropertyInfo tableViewProperty;
			internal NavTrigger preDataItemTrigger;
			internal NavTrigger afterGetRecordTrigger;
			internal NavTrigger postDataItemTrigger;
			internal List<MetaDataItemColumn> Columns;

			internal DataItem2(int id, Microsoft.Dynamics.Nav.Runtime.DataItem navDataitem,
				Dictionary<string, MetaDataItemColumn> metaDataItemColumnDictionary, Report report, NavRecord navRecord)
				: base(report, navRecord)
			{
				// get a reference to the metaDataItem column data, so we know what columns this dataItem needs to be loaded with
				Index = id;
				// MetaDataItem is read through reflection with every binding flag, so a non-public
				// property is found. PI is reused below to write the replacement metadata back
				// onto the data item.
				System.Reflection.PropertyInfo PI = typeof(Microsoft.Dynamics.Nav.Runtime.DataItem).GetProperty("MetaDataItem", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
				MetaDataItem mdi = (MetaDataItem)PI.GetValue(navDataitem, null);
				List<MetaDataItemColumn> ldii = (List<MetaDataItemColumn>)typeof(MetaDataItem).GetProperty("Columns", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).GetValue(mdi);
				foreach (MetaDataItemColumn mdiColumn in ldii)
				{
					// Dictionary.Add throws ArgumentException for a column name that is already
					// present, so names must be unique across every data item registered into the
					// same dictionary.
					metaDataItemColumnDictionary.Add(mdiColumn.Name, mdiColumn);
				}
				Columns = ldii;
				// have the dataitem not return any columns
				MetaDataItem mdiNew = new MetaDataItem();

				// copy relevant properties
				FieldInfo[] properties = typeof(MetaDataItem).GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
				// Copies every field of the original metadata except Columns onto a fresh
				// instance. The copy keeps the data item's settings, while its Columns keeps
				// whatever the MetaDataItem constructor set.
				foreach (System.Reflection.FieldInfo fi in properties)
				{
					if (fi.Name != "Columns")
					{
						fi.SetValue(mdiNew, fi.GetValue(mdi));
					}
				}

				// Installs the copy on the NAV data item; from then on the original column list is
				// reachable only through Columns and the shared dictionary.
				PI.SetValue(navDataitem, mdiNew);

				// now save and redirect all triggers in NAV Dataitem object
				preDataItemTrigger = navDataitem.OnPreDataItem;
				// Each original trigger is saved before it is overwritten, so the Run methods can
				// still call it; swapping the two lines of any pair would lose the NAV trigger.
				navDataitem.OnPreDataItem = new NavTrigger(RunPreDataItem);
				afterGetRecordTrigger = navDataitem.OnAfterGetRecord;
				navDataitem.OnAfterGetRecord = new NavTrigger(RunAfterGetRecord);
				postDataItemTrigger = navDataitem.OnPostDataItem;
				navDataitem.OnPostDataItem = new NavTrigger(RunPostDataItem);
			}

			/// <summary>
			/// The group value is the Prefix inherited from DataItemBase. When it is null or empty,
			/// every Owner callback in the trigger methods below is skipped.
			/// </summary>
			internal string GetGroupValue()
			{
				return Prefix;
			}

			internal void SetGroupValue(string value)
			{
				Prefix = value;
			}

			/// <summary>
			/// Gets sort field numbers from the record's table view: first through a property named
			/// SortOrderFields, then through SortOrder, and if that value is null, from the key
			/// selected by CurrentKeyIndex.
			/// </summary>
			private int[] GetKeyFieldNos()
			{
				int[] sortOrder = null;

				// Check for SortOrder via TableView
				object tableView = Record.GetTableView();

				// The property is looked up on the table view's runtime type, so either of the two
				// names works. If neither exists, the GetValue call below throws
				// NullReferenceException.
				PropertyInfo sortOrderProperty = tableView.GetType().GetProperty("SortOrderFields");
				if (sortOrderProperty == null)
				{
					sortOrderProperty = tableView.GetType().GetProperty("SortOrder");
				}

				// Check for SortOrder via CurrentKeyIndex
				sortOrder = (int[])sortOrderProperty.GetValue(tableView);
				if (sortOrder == null)
				{
					// GetKeyByIndex receives CurrentKeyIndex minus one, so a CurrentKeyIndex of 1
					// reads key 0 of the table metadata.
					NCLMetaKey key = Record.MetaTable.GetKeyByIndex(Record.GetTableView().CurrentKeyIndex - 1);

					sortOrder = new int[key.KeyFieldCount];

					// Field numbers are copied in key order, so sortOrder[0] is the first key
					// field.
					int i = 0;
					foreach (NCLMetaField field in key.KeyFieldsList)
					{
						sortOrder[i++] = field.FieldNo;
					}
				}

				return sortOrder;
			}

			/// <summary>
			/// Prefers a SortOrderFields property on the record itself, searched with all binding
			/// flags, and falls back to GetKeyFieldNos only when the record's type has no such
			/// property. The property found is kept in tableViewProperty.
			/// </summary>
			private int[] GetCurrentKeyFieldNos()
			{
				tableViewProperty = Record.GetType().GetProperty("SortOrderFields", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
				if (tableViewProperty != null)
				{
					return (int[])tableViewProperty.GetValue(Record);
				}

				return GetKeyFieldNos();
			}

			/// <summary>
			/// Invokes a method by name and fills its arguments from namedParameters by parameter
			/// name, so the order of dictionary entries does not matter. Entries that match no
			/// parameter are ignored, and a parameter missing from the dictionary throws. Without
			/// parameterTypes, GetMethod throws AmbiguousMatchException if the name is overloaded.
			/// </summary>
			internal static object InvokeByName(object o, string methodName, Dictionary<string, object> namedParameters, string[] parameterNames, Type[] parameterTypes)
			{
				MethodInfo method = parameterTypes == null ? o.GetType().GetMethod(methodName) : o.GetType().GetMethod(methodName, parameterTypes);

				ParameterInfo[] pi = method.GetParameters();
				object[] parameters = new object[pi.Length];

				int index = 0;
				foreach (ParameterInfo p in pi)
				{
					object obj;
					if (namedParameters.TryGetValue(p.Name, out obj))
					{
						parameters[index] = obj;
					}
					else
					{
						throw new Exception(string.Format("Unknown parameter {0} when trying to invoke method {1}", p.Name, methodName));
					}
					index++;
				}

				return method.Invoke(o, parameters);
			}

			/// <summary>
			/// Maps each field reference to a field number. Numeric strings are taken as field
			/// numbers and checked to exist; any other string is looked up by field name. For
			/// example, {"1", "Name"} gives 1 and the Name field's number. Null input returns null,
			/// and an unknown field throws with the table id and name.
			/// </summary>
			internal int[] ResolveFieldNos(string[] fields)
			{
				if (fields != null)
				{
					int n;
					int[] sortingFields = new int[fields.Length];
					int j = 0;
					foreach (string f in fields)
					{
						NCLMetaField mdf;
						if (StringHelper.IsNumber(f))
						{
							n = int.Parse(f);
							if (!Record.MetaTable.TryGetFieldByNo(n, out mdf))
							{
								throw new Exception(string.Format("Unable to find field with id: {0} in table: {1} - {2}", n, Record.MetaTable.TableId, Record.MetaTable.TableName));
							}
						}
						else
						{
							if (!Record.MetaTable.TryGetFieldByName(f, out mdf))
							{
								throw new Exception(
									string.Format("Unable to find field named: {0} in table: {1} - {2}", f, Record.MetaTable.TableId, Record.MetaTable.TableName));
							}
							n = mdf.FieldNo;
						}
						sortingFields[j++] = n;
					}

					return sortingFields;
				}

				return null;
			}

			/// <summary>
			/// Finds the first sort field whose value differs between the current record and a
			/// comparison record obtained through GetComparisonRecord and stepped once with
			/// NextRecord. Every sort field from that one to the last that is also in grouping gets
			/// a total, written from the last sort field backwards. If NextRecord fails, the first
			/// field already counts as changed, so every grouping field is totalled.
			/// </summary>
			internal void WriteGroupTotals(int[] grouping)
			{
				if (grouping != null)
				{
					Dictionary<String, Object> namedParameters = new Dictionary<string, object>();
					namedParameters["RecordRef"] = Record.Parent;
					namedParameters["IncludePreviousRowWinding"] = false;
					namedParameters["SetLoadFieldsToRecordWindingFields"] = false;
					namedParameters["FindFirstRecord"] = true;

					// InvokeByName matches these entries to GetComparisonRecord's own parameter
					// names. Because no parameter types are passed, that method must not be
					// overloaded on the record's type.
					NavRecord recordRef = (NavRecord)InvokeByName(Record, "GetComparisonRecord", namedParameters, new string[] { "RecordRef", "FindFirstRecord" }, null);
					bool GetComparisonRecordResult = recordRef.NextRecord();

					int[] sortOrder = GetCurrentKeyFieldNos();

					// Example: sort order {1, 5, 7} and grouping {5}. If field 1 matches and field
					// 5 differs, i is 1 and j runs over 2 then 1, so only field 5 is totalled. If
					// only field 7 differs, j covers only field 7, which is not in grouping, so no
					// total is written.
					for (int i = 0; i < sortOrder.Length; i++)
					{
						if ((!GetComparisonRecordResult) || Record.GetFieldValue(sortOrder[i]).CompareTo(recordRef.GetFieldValue(sortOrder[i])) != 0)
						{

							for (int j = sortOrder.Length - 1; j >= i; j--)
							{
								if (Array.IndexOf(grouping, sortOrder[j]) >= 0)
								{
									Owner.WriteGroupTotal(GetGroupValue(), sortOrder[j]);
								}
							}
							// Only the first differing field needs to be found, because the inner
							// loop already covers every field after it.
							break;
						}
					}

					// The comparison record is disposed once the comparison is finished.
					recordRef.Dispose();
				}
			}

			/// <summary>
			/// Writes a total for every sort field that is in grouping, starting from the last sort
			/// field, without comparing against any other record.
			/// </summary>
			internal void WriteAllGroupTotals(int[] grouping)
			{
				if (grouping != null)
				{
					int[] sortOrder = GetCurrentKeyFieldNos();
					for (int j = sortOrder.Length - 1; j >= 0; j--)
					{
						if (Array.IndexOf(grouping, sortOrder[j]) >= 0)
						{
							Owner.WriteGroupTotal(GetGroupValue(), sortOrder[j]);
						}
					}
				}
			}

			private bool HasGroupValue()
			{
				return !string.IsNullOrEmpty(GetGroupValue());
			}

			/// <summary>
			/// Runs the saved NAV pre trigger and then tells Owner the data item has begun. Because
			/// the call is in finally, BeginDataItem runs even when the NAV trigger throws, and the
			/// exception still propagates afterwards.
			/// </summary>
			internal void RunPreDataItem()
			{
				try
				{
					if (this.preDataItemTrigger != null)
					{
						this.preDataItemTrigger();
					}
				}
				finally
				{
					if (HasGroupValue())
					{
						Owner.BeginDataItem(GetGroupValue());
					}
				}
			}

			/// <summary>
			/// For each record: the group header is started first, then the saved NAV trigger runs,
			/// then Owner prints the record. All Owner calls are skipped when the group value is
			/// empty.
			/// </summary>
			internal void RunAfterGetRecord()
			{
				if (HasGroupValue())
				{
					Owner.BeginGroupHeader(GetGroupValue());
				}
				if (afterGetRecordTrigger != null)
				{
					try
					{
						afterGetRecordTrigger();
					}
					catch(Exception e)
					{
						if (HasGroupValue())
						{
							var p = e.GetType().GetProperty("Number", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
							// When the exception has a Number property that reads "182", the group
							// footer is ended before the exception is rethrown; any other
							// exception is rethrown without ending the footer.
							if (p != null && p.GetValue(e).ToString() == "182")
							{
								Owner.EndGroupFooter(GetGroupValue());
							}
						}

						throw e;
					}
				}

				// Reached only when the NAV trigger is absent or returned without throwing.
				if (HasGroupValue())
				{
					Owner.PrintDataItemRecord(GetGroupValue());
				}
			}

			/// <summary>
			/// FinishDataItem runs before the saved NAV post trigger. ApplyPendingPageBreak follows
			/// only when a post trigger exists and it returned normally.
			/// </summary>
			internal void RunPostDataItem()
			{
				if (HasGroupValue())
				{
					Owner.FinishDataItem(GetGroupValue());
				}

				if (this.postDataItemTrigger != null)
				{
					postDataItemTrigger();

					if (HasGroupValue())
					{
						Owner.ApplyPendingPageBreak(GetGroupValue());
					}
				}
			}

			internal delegate void DataItemTrigger();
		}

		/// <summary>
		/// Describes one report band: its kind, geometry, print flags and filter, and its controls,
		/// which are held both as an ordered list and by section name.
		/// </summary>
		internal sealed class DataBand
		{
			public string Name4;
			public BandArea Kind;
			private float top;
			public float Height3;
			public float Left3;
			public float Width4;
			public bool KeepTogether;
			public bool PrintOnFirst;
			public bool PrintOnLast;
			public string Group;
			public string Title;
			public bool HasGroup;
			public bool ShowCaption;
			public string Filter2;
			public AttributeBag Definition2;
			public bool IsVisible;
			public bool Repeat2;
			internal bool HasBreak;
			public bool IsBreaking;
			internal bool HasFooterTotal;
			public Dictionary<string, ControlInfo> ControlsByName = new Dictionary<string, ControlInfo>();
			public List<ControlInfo> Controls = new List<ControlInfo>();

			public DataBand(string name, string kind, float top, float height, bool visible, bool keepTogether, bool printOnFirst, bool printOnLast,
				string group, string title, bool showCaption, bool hasGroup, string filter, bool isBreaking, bool hidden)
			{
				Title = title;
				Name4 = name;
				Group = group;

				// The kind string is compared with seven constants from StringDecryptor.dg. A
				// string that matches none leaves Kind at the enum default, Header (0), not None.
				if (kind == StringDecryptor.dg(1314584371))
				{
					Kind = BandArea.Body;
				}
				else if (kind == StringDecryptor.dg(1314584358))
				{
					Kind = BandArea.Header;
				}
				else if (kind == StringDecryptor.dg(1314584347))
				{
					Kind = BandArea.Footer;
				}
				else if (kind == StringDecryptor.dg(1314584328))
				{
					Kind = BandArea.TransHeader;
				}
				else if (kind == StringDecryptor.dg(1314584570))
				{
					Kind = BandArea.TransFooter;
				}
				else if (kind == StringDecryptor.dg(1314584548))
				{
					Kind = BandArea.GroupHeader;
				}
				else if (kind == StringDecryptor.dg(1314584534))
				{
					Kind = BandArea.GroupFooter;
				}

				IsVisible = visible;
				KeepTogether = keepTogether;
				this.top = top;
				// A hidden band always gets a height of 0.001 instead of the passed height, and
				// never shows its caption whatever showCaption says.
				Height3 = hidden ? 0.001f : height;
				PrintOnFirst = printOnFirst;
				PrintOnLast = printOnLast;
				ShowCaption = hidden ? false : showCaption;
				Filter2 = filter;
				IsBreaking = isBreaking;
				HasGroup = hasGroup;
				HasFooterTotal = false;
			}

			/// <summary>
			/// Every add method goes through here, so each control, nested or not, needs a
			/// SectionName that is unique within the band, or Add throws. A wrapped control marks
			/// the band as having a footer total.
			/// </summary>
			private void RegisterControl(ControlInfo control)
			{
				ControlsByName.Add(control.SectionName, control);
				if (control.IsWrapped)
				{
					HasFooterTotal = true;
				}
			}

			internal void AddControl(ControlInfo control, bool append)
			{
				RegisterControl(control);
				if (append)
				{
					Controls.Add(control);
					return;
				}
				// With append false the control goes to the front, so later non-appended controls
				// come before earlier ones.
				Controls.Insert(0, control);
			}

			/// <summary>
			/// The parent's child list is created on first use. The child is registered by name but
			/// is not added to the band's top-level Controls list.
			/// </summary>
			internal void AddSubControl(ControlInfo parent, ControlInfo child)
			{
				RegisterControl(child);
				if (parent.ChildItems == null)
				{
					parent.ChildItems = new List<ControlInfo>();
				}
				parent.ChildItems.Add(child);
			}

			/// <summary>
			/// Same pattern as AddSubControl, but the child is added to the parent's LinkedItems.
			/// </summary>
			internal void AddSiblingControl(ControlInfo parent, ControlInfo child)
			{
				RegisterControl(child);
				if (parent.LinkedItems == null)
				{
					parent.LinkedItems = new List<ControlInfo>();
				}
				parent.LinkedItems.Add(child);
			}

			/// <summary>
			/// Same pattern again, but the child is added to the parent's OverlayItems.
			/// </summary>
			internal void AddLinkedControl(ControlInfo parent, ControlInfo child)
			{
				RegisterControl(child);
				if (parent.OverlayItems == null)
				{
					parent.OverlayItems = new List<ControlInfo>();
				}
				parent.OverlayItems.Add(child);
			}

			/// <summary>
			/// Header areas come before Body and footer areas after it, in mirrored pairs around
			/// Body. None (7) is never produced by the constructor's kind mapping.
			/// </summary>
			public enum BandArea
			{
				Header = 0,
				TransHeader = 1,
				GroupHeader = 2,
				Body = 3,
				GroupFooter = 4,
				TransFooter = 5,
				Footer = 6,
				None = 7,
			}
		}

		internal sealed partial class BoxState
		{
			System.IO.BinaryReader reader;
			public int Version;
			long dataOffset;
			int formatVersion = 1;
			long pageOffset = -1;
			int currentPage = -1;

			/// <summary>
			/// Flushes the stream and rewinds it to position 0 before wrapping it in a
			/// BinaryReader, so ReadProperties reads from the start, including any data just
			/// written through the same stream.
			/// </summary>
			public BoxState(Stream file, AlveZaPrinterSettings alveZaPrinterSettings)
			{
				file.Flush();
				file.Position = 0;
				reader = new BinaryReader(file);
				ReadProperties(alveZaPrinterSettings);
			}

			/// <summary>
			/// Same setup as the other constructor, and it also passes out the first two items of
			/// the tuple that ReadProperties returns, as the export file name and title.
			/// </summary>
			public BoxState(Stream file, AlveZaPrinterSettings alveZaPrinterSettings, out string exportFileName, out string title)
			{
				file.Flush();
				file.Position = 0;
				reader = new BinaryReader(file);

				var exportTags = ReadProperties(alveZaPrinterSettings);
				exportFileName = exportTags.Item1;
				title = exportTags.Item2;
			}
		}

		/// <summary>
		/// Layout state added to ReportProperties: default and current styles, data item entries,
		/// control bounds and styles by name. IsEnabled starts as true.
		/// </summary>
		private sealed class ReportLayout : ReportProperties
		{
			public AttributeBag DefaultStyle;
			public AttributeBag CurrentStyle;
			public List<DataItemDescriptor> Entries;
			public List<ControlBounds> Layouts = new List<ControlBounds>();
			public Dictionary<string, AttributeBag> LayoutsByName = new Dictionary<string, AttributeBag>();
			public bool IsEnabled = true;
		}

		internal sealed partial class PrintState : ReportWriterBase
		{
			public string FilePath;
			private System.IO.BinaryWriter writer;
			private bool keepOpen;
			public bool IsClosed;
			private PrintState parentWriter;
			private int pageCount;
			long lastOffset = -1;
			long lastPosition = -1;
			bool isFirstPage = true;
			internal bool Opened = true;
			List<System.Drawing.Image> images = new List<System.Drawing.Image>();

			/// <summary>
			/// Creates or overwrites the file at fileName and writes a tHeader built from the
			/// printer settings straight away. Duplex is given as a name and parsed into the
			/// Printing.Duplex enum, so an unknown name throws ArgumentException before the header
			/// is written.
			/// </summary>
			public PrintState(string fileName, AlveZaPrinterSettings alveZaPrinterSettings, string caption, bool tempFile = true, string extension = "")
			{
				keepOpen = tempFile;
				this.FilePath = fileName;
				writer = new System.IO.BinaryWriter(System.IO.File.Create(fileName));

				WriteElement(new tHeader(alveZaPrinterSettings.Landscape, alveZaPrinterSettings.Copies,
					(System.Drawing.Printing.Duplex)System.Enum.Parse(typeof(System.Drawing.Printing.Duplex), alveZaPrinterSettings.Duplex),
					alveZaPrinterSettings.ValidatePaperSource, caption, extension));
			}

			/// <summary>
			/// The finalizer attempts Close2 and swallows any exception, because an exception
			/// escaping a finalizer would end the process.
			/// </summary>
			~PrintState()
			{
				try
				{
					Close2();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// NAV environment bridge
		/// </summary>
		internal sealed partial class DataProvider
		{
			private LayoutKind context;
			internal object NavReport;
			private Type ReportRuntimeType;
			private Type RecordRuntimeType;
			private Type DataItemRuntimeType;
			private Type FieldRuntimeType;
			private Type PageRuntimeType;
			private Type LayoutRuntimeType;
			private Type ControlRuntimeType;
			private Type SectionRuntimeType;
			private Type FilterRuntimeType;
			private Type TableRuntimeType;
			private object Service;
			private Type ClientRuntimeType;
			private Type ServerRuntimeType;
			private Type MetaRuntimeType;
			private Type MetaDataRuntimeType;
			private object ServiceHandle;
			internal NCLMetadata Metadata;
			internal MethodInfo CachedMethod;
			internal string ReportName;
			internal string ReportId;
			internal int ReportNo;
			private string cachedPath;
			private string cachedName;
			internal object[] Arguments = new object[1];
			private Dictionary<string, MetaDataItemColumn> columnsByName = new Dictionary<string, MetaDataItemColumn>();
			internal Dictionary<int, DataItem2> DataItems = new Dictionary<int, DataItem2>();
			internal Dictionary<string, DataItem2> DataItemsByName = new Dictionary<string, DataItem2>();
			internal Dictionary<string, DataItemBase> ElementsByName = new Dictionary<string, DataItemBase>();
			private static bool errorLogged = true;

			/// <summary>
			/// Scans the loaded assemblies for one whose full name starts with a given prefix and
			/// resolves the runtime types it needs from it by name. It then walks from a static
			/// service property, through that service's current context, to the running report
			/// object. Only the first matching assembly is examined, because every path inside ends
			/// with break. Any missing piece leaves NavReport null, and all exceptions are
			/// swallowed.
			/// </summary>
			internal DataProvider()
			{
				try
				{
					foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
					{
						if (assembly.FullName.StartsWith(StringDecryptor.dg(1314579241)))
						{
							Type sessionType = assembly.GetType(StringDecryptor.dg(1314579210));
							ClientRuntimeType = assembly.GetType(StringDecryptor.dg(1314579408));
							ServerRuntimeType = assembly.GetType(StringDecryptor.dg(1314579360));
							Type codeunitType = assembly.GetType(StringDecryptor.dg(1314579059));
							ReportRuntimeType = assembly.GetType(StringDecryptor.dg(1314578993));
							Type contextType = assembly.GetType(StringDecryptor.dg(1314578944));
							RecordRuntimeType = assembly.GetType(StringDecryptor.dg(1314579148));
							FieldRuntimeType = assembly.GetType(StringDecryptor.dg(1314579094));
							PageRuntimeType = assembly.GetType(StringDecryptor.dg(1314581858));
							LayoutRuntimeType = assembly.GetType(StringDecryptor.dg(1314581795));
							ControlRuntimeType = assembly.GetType(StringDecryptor.dg(1314581984));
							SectionRuntimeType = assembly.GetType(StringDecryptor.dg(1314581931));
							DataItemRuntimeType = assembly.GetType(StringDecryptor.dg(1314581618));
							TableRuntimeType = assembly.GetType(StringDecryptor.dg(1314581550));
							FilterRuntimeType = assembly.GetType(StringDecryptor.dg(1314581748));
							MetaRuntimeType = assembly.GetType(StringDecryptor.dg(1314581707));
							MetaDataRuntimeType = assembly.GetType(StringDecryptor.dg(1314581659));

							// Client and server runtime types form one pair of alternatives and
							// page and layout types another; one type from each pair is enough.
							if (sessionType == null
								|| (ClientRuntimeType == null && ServerRuntimeType == null)
								|| ReportRuntimeType == null
								|| codeunitType == null
								|| RecordRuntimeType == null
								|| FieldRuntimeType == null
								|| (PageRuntimeType == null && LayoutRuntimeType == null)
								|| DataItemRuntimeType == null
								|| contextType == null)
							{
								break;
							}

							PropertyInfo serviceProperty = sessionType.GetProperty(StringDecryptor.dg(1314582370), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
							if (serviceProperty == null)
							{
								// A second property name is tried before giving up.
								serviceProperty = sessionType.GetProperty(StringDecryptor.dg(1314582352), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
								if (serviceProperty == null)
								{
									break;
								}
							}

							// The service property is read as a static property, with a null
							// target.
							Service = serviceProperty.GetValue(null, null);
							// ServiceHandle is optional; the null-conditional leaves it null when
							// the property is absent.
							ServiceHandle = Service.GetType().GetProperty(StringDecryptor.dg(1314582337))?.GetValue(Service, null);

							PropertyInfo contextProperty = Service.GetType().GetProperty(StringDecryptor.dg(1314582318), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
							if (contextProperty == null)
							{
								break;
							}

							object currentContext = contextProperty.GetValue(Service, null);
							PropertyInfo reportProperty = contextType.GetProperty(StringDecryptor.dg(1314582295), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
							if (reportProperty == null)
							{
								break;
							}

							object report = reportProperty.GetValue(currentContext, null);
							// NavReport is set only when the context's report is an instance of
							// the resolved report type.
							if (!ReportRuntimeType.IsInstanceOfType(report))
							{
								break;
							}

							NavReport = report;
							break;
						}
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// Opens table 79 through the running report and reads a record with ALGet and no key
			/// values. On success it returns field 36 as text; otherwise it returns an empty
			/// string. The record is disposed in finally on both paths.
			/// </summary>
			internal string GetNavCodeField()
			{
				NavRecord record = new NavRecord((Microsoft.Dynamics.Nav.Runtime.NavReport)NavReport, 79, default(SecurityFiltering));
				try
				{
					NavValue[] keys = new NavValue[0];
					if (record.ALGet(default(DataError), keys))
					{
						return ((NavCode)record.GetFieldValueSafe(36, NavType.Code)).ToString();
					}
					return string.Empty;
				}
				finally
				{
					record.Dispose();
				}
			}

			/// <summary>
			/// Recursively turns request-form controls into text lines. Placeholders recurse with
			/// no prefix, and groups recurse passing their caption followed by " : ". Plain
			/// controls resolve their source name to a field of the NAV report object, and filter
			/// controls emit one line per table filter. With captions true each control line is the
			/// caption, otherwise the field's value.
			/// </summary>
			private string BuildControlText(List<ControlBaseDefinition> controls, bool captions, string prefix)
			{
				StringBuilder text = new StringBuilder();
				int index = 0;
				foreach (ControlBaseDefinition control in controls)
				{
					if (control is ControlContainerPlaceHolder)
					{
						ControlContainerPlaceHolder placeHolder = control as ControlContainerPlaceHolder;
						text.Append(BuildControlText(placeHolder.Controls, captions, null));
					}
					else if (control is ControlGroupDefinition)
					{
						ControlGroupDefinition group = control as ControlGroupDefinition;
						text.Append(BuildControlText(group.Controls, captions, group.Caption + " : "));
					}
					else if (control is ControlDefinition)
					{
						ControlDefinition definition = control as ControlDefinition;
						PropertyInfo sourceProperty = definition.GetType().GetProperty(StringDecryptor.dg(1314582527));
						if (sourceProperty != null)
						{
							string name = (string)sourceProperty.GetValue(control, null);
							if (name != null && name != StringDecryptor.dg(1314582506))
							{
								// The first letter is lower-cased before the name is looked up as
								// a non-public instance field on the report object; for example,
								// "CustNo" becomes "custNo".
								name = char.ToLower(name[0]).ToString() + (name.Length > 1 ? name.Substring(1) : string.Empty);
								FieldInfo field = NavReport.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
								if (field != null)
								{
									object value = field.GetValue(NavReport);
									text.AppendLine(captions ? definition.Caption : value.ToString());
								}
							}
						}
					}
					else if (control is FilterControlDefinition)
					{
						FilterControlDefinition filterControl = control as FilterControlDefinition;
						if (filterControl.DataItemTableView?.TableFilters != null)
						{
							string filter = string.Empty;
							foreach (FilterDefinition tableFilter in filterControl.DataItemTableView.TableFilters)
							{
								text.AppendLine(captions ? filterControl.Caption + " : " + tableFilter.FieldID.ToString() : filter);
								filter += tableFilter.FilterValue;
							}
						}
					}
					index++;
				}
				return text.ToString();
			}

			/// <summary>
			/// Traversal starts at the request form's content area. NavReport must have been
			/// resolved by the constructor, or reading Metadata throws.
			/// </summary>
			internal string BuildRequestFormText(bool captions)
			{
				MetaReport metadata = ((Microsoft.Dynamics.Nav.Runtime.NavReport)NavReport).Metadata;
				return BuildControlText(metadata.RequestFormMetadata.ContentArea.Controls, captions, null);
			}

			internal DateTime GetClientNow()
			{
				// Current time as the client's local value, taken from NAV.
				return NavDateTime.Now.ClientLocalValue;
			}

			/// <summary>
			/// Keeps only the hour, minute and second of the client's local time. DateTime.MinValue
			/// has day, month and year all equal to 1, so a current time of 14:05:30 gives
			/// 0001-01-01 14:05:30.
			/// </summary>
			internal DateTime GetClientTimeOnly()
			{
				DateTime now = NavDateTime.Now.ClientLocalValue;
				DateTime minValue = DateTime.MinValue;
				return new DateTime(minValue.Day, minValue.Month, minValue.Year, now.Hour, now.Minute, now.Second);
			}

			/// <summary>
			/// Strict lookup: an unknown name throws with a formatted message instead of returning
			/// null.
			/// </summary>
			internal DataItem2 GetDataItem2(string name)
			{
				DataItem2 dataItem;
				if (DataItemsByName.TryGetValue(name, out dataItem))
				{
					return dataItem;
				}
				throw new Exception(string.Format(StringDecryptor.dg(1314582473), name));
			}

			/// <summary>
			/// A data item wins over an element with the same name, because DataItemsByName is
			/// checked first.
			/// </summary>
			internal DataItemBase GetDataItemOrElement(string name)
			{
				DataItem2 dataItem;
				if (DataItemsByName.TryGetValue(name, out dataItem))
				{
					return dataItem;
				}
				DataItemBase element;
				if (ElementsByName.TryGetValue(name, out element))
				{
					return element;
				}
				throw new Exception(string.Format(StringDecryptor.dg(1314582443), name));
			}

			internal bool HasDataItemOrElement(string name)
			{
				return DataItemsByName.ContainsKey(name) || ElementsByName.ContainsKey(name);
			}

			/// <summary>
			/// Two reserved data item names are sent to GetRequiredValue; any other name must be a
			/// registered data item, or GetDataItem2 throws.
			/// </summary>
			internal object GetValueByName(string dataItemName, string fieldName)
			{
				if (dataItemName == StringDecryptor.dg(1314582140) || dataItemName == StringDecryptor.dg(1314582117))
				{
					return GetRequiredValue(fieldName);
				}
				return GetDataItem2(dataItemName).GetFieldAsObject(fieldName);
			}

			internal string GetFieldText(string dataItemName, int fieldNo)
			{
				// A field number that has no name yields an empty string instead of null.
				return GetDataItem2(dataItemName).GetFieldNameById(fieldNo) ?? string.Empty;
			}

			/// <summary>
			/// Reads a property of the report type, then a property of the object that property
			/// returns. A string value is returned as it is; any other value is cast to a byte
			/// array, decoded as UTF-8, and has trailing NUL characters trimmed. Null is returned
			/// when the first property is absent or the value is null.
			/// </summary>
			internal string GetStringProperty()
			{
				PropertyInfo property = ReportRuntimeType.GetProperty(StringDecryptor.dg(1314582104), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
				if (property != null)
				{
					object owner = property.GetValue(NavReport);
					object value = owner.GetType().GetProperty(StringDecryptor.dg(1314582095), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).GetValue(owner);
					if (value != null)
					{
						if (value.GetType() != typeof(string))
						{
							return Encoding.UTF8.GetString((byte[])value).TrimEnd('\0');
						}
						return (string)value;
					}
				}
				return null;
			}
		}
	}
}
