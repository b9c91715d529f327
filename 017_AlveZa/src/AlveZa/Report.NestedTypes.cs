/*
 * Nested helper types of Report: option constants, settings containers, a reflection-based
 * property serializer, a JavaScript host and a family of binary record types. PropertiesBase
 * flattens the public properties and fields reachable from a subclass's This into comma-joined
 * name/value entries, using a path prefix for nested objects. ApplyAssignments walks such paths
 * back to set values, converting with the invariant culture. ScriptBuilder accumulates generated
 * JavaScript text that ScriptHost runs on a Jint Engine, and ScriptHost substitutes registered
 * references into string results. Each t-prefixed record writes a one-byte ItemKind tag and then
 * its fields, and its BinaryReader constructor reads those fields back in the same order, starting
 * after the tag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;
using Jint.Runtime;
namespace AlveZa
{
   public partial class Report
   {
     public partial class AlveZaPrinterSettings
     {
       public partial class Zugferd
       {
         public string Version { get { return profile; } set { profile = value; } }
         public string Profile { get { return version; } set { version = value; } }
       }
       internal delegate void PdfSaveDelegate(Stream stream);
       internal sealed class FontInfo
       {
         public float PaperWidth;
         public float PaperHeight;
         public int OffsetX;
         public int OffsetY;
         public PaperSize PaperSize;
       }
       internal enum ConversionFormat
       {
         Word,
         Html
       }
     }
     /// <summary>
     /// Watermark image settings whose getters are internal, so outside code can only assign them,
     /// while the inherited ToString and ApplyAssignments read and write them through reflection.
     /// </summary>
     public class ImageWatermarkProperties : PropertiesBase
     {
       ///<summary>
       /// Make image watermark visible 
       ///</summary>
       public bool Visible { internal get; set; } = true;
       public ImageWatermarkProperties() {}
       /// <summary>
       /// Hands PropertiesBase this instance, so serialization and reset reflect over the runtime
       /// type and see every property declared here.
       /// </summary>
       internal override object This { get { return this; } }
       ///<summary>
       /// Image background color 
       ///</summary>
       public string BackColor { internal get; set; }
       ///<summary>
       /// Image fore color for 1-bit bitmaps 
       ///</summary>
       public string ForeColor { internal get; set; }
       ///<summary>
       /// Image of web image format 
       ///</summary>
       public ImageBytes Image { internal get; set; }
       ///<summary>
       /// Load image from stream 
       ///</summary>
       public void Load(System.IO.Stream blobStream)
       {
         // The buffer is sized from Length, so the stream must report its length. The bytes go to
         // ImageCodec.bcw and the result is cast to ImageBytes, so a non-null result of another
         // type throws InvalidCastException.
         Byte[] buffer = new Byte[blobStream.Length];
         blobStream.Read(buffer,0,buffer.Length);
         Image = (ImageBytes) ImageCodec.bcw(buffer);
       }
     }
     /// <summary>
     /// Fixed integer codes 1 through 5, each returned by a constant getter, so they never change
     /// at run time.
     /// </summary>
     public class LineTypeOption
     {
       ///<summary>
       /// G/L Account 
       ///</summary>
       public static int GlAccount { get { return 1; } }
       ///<summary>
       /// Item 
       ///</summary>
       public static int Item { get { return 2; } }
       ///<summary>
       /// Resource 
       ///</summary>
       public static int Resource { get { return 3; } }
       ///<summary>
       /// Fixed Asset 
       ///</summary>
       public static int FixedAsset { get { return 4; } }
       ///<summary>
       /// Charge (Item) 
       ///</summary>
       public static int ChargeItem { get { return 5; } }
     }
     /// <summary>
     /// Base for settings classes that round-trip through text. ToString flattens the public
     /// members of This into entries, ApplyAssignments sets them back by path, LoadPairs copies
     /// entries into a ParameterMap and ResetValues clears them.
     /// </summary>
     public abstract class PropertiesBase
     {
       /// <summary>
       /// The object every reflection pass starts from; subclasses return themselves so GetType()
       /// sees their own members.
       /// </summary>
       internal abstract object This { get; }
       private static bool IsSimpleType(System.Type type)
       {
         if(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
           return IsSimpleType(type.GetGenericArguments()[0]);
         return type.IsPrimitive || type.IsEnum || type.Equals(typeof(string)) || type.Equals(typeof(decimal));
       }
       /// <summary>
       /// Applies two replacements in order. The second pair rewrites the same string that
       /// AppendProperties puts between a name and its value, so occurrences of that separator
       /// inside a value are changed. UnescapeValue holds the reverse replacements and must stay in
       /// step with this method.
       /// </summary>
       static internal string EscapeValue(string value)
       {
         return value.Replace(ResourceStrings.gp(1812805356),ResourceStrings.gp(1812805345)).Replace(ResourceStrings.gp(1812805127),ResourceStrings.gp(1812805140));
       }
       /// <summary>
       /// Reverse of EscapeValue, applied by SetNestedValue and LoadPairs to values read back from
       /// text.
       /// </summary>
       static internal string UnescapeValue(string value)
       {
         return value.Replace(ResourceStrings.gp(1812805345),ResourceStrings.gp(1812805356)).Replace(ResourceStrings.gp(1812805140),ResourceStrings.gp(1812805127));
       }
       /// <summary>
       /// Writes one entry per non-null readable public property, then recurses into public fields.
       /// The builder is shared across recursion levels, so a comma precedes every entry except the
       /// very first in the whole text. Boxed value types are never null, so false and 0 are still
       /// written. GetProperties has no guaranteed order, so nothing may depend on entry order.
       /// </summary>
       private void AppendProperties(System.Text.StringBuilder builder,object source,string prefix)
       {
         foreach (PropertyInfo property in source.GetType().GetProperties())
         {
           // Write-only properties count as null and are skipped.
           object value = property.CanRead ? property.GetValue(source, null) : null;
           if(value != null)
           {
             if(builder.Length > 0)
               builder.Append(',');
             // Nullable<T> is unwrapped, so an int? property is handled like int. Types whose full
             // name starts with System. become leaf entries; anything else is an image or a nested
             // object.
             Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
             if(type.FullName.StartsWith("System."))
             {
               string text;
               if(value is string)
               {
                 text = EscapeValue(value as string);
               }
               else
               {
                 // Non-string leaves use ToString(IFormatProvider) with the invariant culture when
                 // the runtime type has it, so a decimal 1.5 is written as 1.5 under any current
                 // culture. Types without that overload fall back to plain ToString.
                 MethodInfo toString = value.GetType().GetMethod("ToString", new Type[]{
                   typeof(IFormatProvider)
                 });
                 text = toString == null ? value.ToString() : toString.Invoke(value, new object[] {
                   System.Globalization.CultureInfo.InvariantCulture
                 }) as string;
                 // bool formats as True or False; lowering gives true or false.
                 if(value is bool)
                   text = text.ToLower();
               }
               // The entry name is the accumulated prefix plus the property name, so a nested
               // member appears under its full path.
               builder.Append(prefix + property.Name + ResourceStrings.gp(1812805127) + text);
             } else
             {
               // When the type name matches a fixed string, the value is cast to ImageBytes and
               // written as its escaped xy() text. Any other non-System type is recursed into with
               // the path separator appended to the prefix.
               if(type.Name == ResourceStrings.gp(1812855135))
               {
                 string image = EscapeValue((value as ImageBytes).xy());
                 builder.Append(prefix + property.Name + ResourceStrings.gp(1812805127) + image);
               }
               else
               {
                 // Nested entries join the same list, each prefixed with this property's path.
                 AppendProperties(builder,value,prefix + property.Name + ResourceStrings.gp(1812818530));
               }
             }
           }
         }
         // Public fields are recursed into once, after the properties; null fields are skipped.
         foreach(FieldInfo field in source.GetType().GetFields())
           if(field.GetValue(source) != null)
             AppendProperties(builder,field.GetValue(source),prefix + field.Name + ResourceStrings.gp(1812818530));
       }
       /// <summary>
       /// Follows path to the member named by its last segment and assigns value converted to that
       /// member's type. Intermediate segments resolve to a public field first, otherwise to a
       /// public property. A segment naming neither makes GetProperty return null, and the call
       /// throws NullReferenceException.
       /// </summary>
       private void SetNestedValue(object target,string[] path,string value)
       {
         int index;
         for(index = 0;index < path.Length-1;index++)
         {
           FieldInfo field = target.GetType().GetField(path[index]);
           if(field != null)
             target = field.GetValue(target); else
             target = target.GetType().GetProperty(path[index]).GetValue(target);
         }
         // The last segment must be a public property; fields serve only as intermediate steps.
         PropertyInfo property = target.GetType().GetProperty(path[path.Length-1]);
         // Strings are unescaped but not converted.
         if(property.PropertyType == typeof(string))
         {
           property.SetValue(target,UnescapeValue(value));
           return;
         }
         // Image text is passed to ImageBytes.xz, and its result is assigned.
         if(property.PropertyType == typeof(ImageBytes))
         {
           property.SetValue(target,ImageBytes.xz(value));
           return;
         }
         // Other types go through Convert.ChangeType with the invariant culture after Nullable
         // unwrapping. For an int? property, "3" becomes 3, while "1.5" or an empty value throws
         // FormatException. For a bool, "true" becomes true.
         Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
         object converted = Convert.ChangeType(value,type, CultureInfo.InvariantCulture);
         if(converted is string)
           converted = UnescapeValue(converted as string);
         property.SetValue(target, converted, null);
       }
       /// <summary>
       /// Sets every public property to null, which reflection turns into the default value for
       /// value-type properties. Then it recurses into the object held by each public field, so
       /// those objects are cleared in place rather than replaced.
       /// </summary>
       private void ClearProperties(object target)
       {
         foreach (PropertyInfo property in target.GetType().GetProperties())
         {
           property.SetValue(target,null);
         }
         foreach(FieldInfo field in target.GetType().GetFields())
           ClearProperties(field.GetValue(target));
       }
       internal void ResetValues()
       {
         ClearProperties(This);
       }
       /// <summary>
       /// Starts with a null prefix, so top-level entries carry only the property name. An object
       /// with no non-null readable members yields an empty string.
       /// </summary>
       public override string ToString()
       {
         System.Text.StringBuilder builder = new System.Text.StringBuilder();
        AppendProperties(builder,This,null);
         return builder.ToString();
       }
       /// <summary>
       /// Splits text on commas and skips blank tokens. Each token is split on '=' into key and
       /// value; text after a second '=' is dropped, and a token without '=' throws
       /// IndexOutOfRangeException. The path separator string is removed from keys, so nested names
       /// become one flat key. A repeated key replaces the earlier one, because the existing entry
       /// is removed before AddUnique.
       /// </summary>
       static internal void LoadPairs(ParameterMap map, string text)
       {
         foreach (string tok in text.Split(new char[] { ',' }))
         {
           if (!string.IsNullOrWhiteSpace(tok))
           {
             string[] pair = tok.Split(new char[] { '=' });
             string key = pair[0].Replace(ResourceStrings.gp(1812818530), string.Empty);
             if (map.ContainsKey(key))
               map.Remove(key);
             map.AddUnique(key, UnescapeValue(pair[1]));
           }
         }
       }
       /// <summary>
       /// Each comma-separated token is split on '=' into a dotted path and a value for
       /// SetNestedValue. Unlike LoadPairs, blank tokens are not skipped, so empty text yields one
       /// token without a value and throws. tText's reader calls this only for non-empty text.
       /// </summary>
       internal virtual void ApplyAssignments(string text)
       {
         foreach(string tok in text.Split(new char[] { ',' }))
         {
           string[] pair = tok.Split('=');
           SetNestedValue(This,pair[0].Split('.'),pair[1]);
         }
       }
     }
     /// <summary>
     /// Dictionary of data items whose indexer reports a missing key with a general Exception whose
     /// message includes the key.
     /// </summary>
     public class ReportDataItems : Dictionary<string, DataItem>
     {
       /// <summary>
       /// Seeds the base from an empty dictionary, so it starts empty with the default
       /// case-sensitive string comparer.
       /// </summary>
       public ReportDataItems() : base(new Dictionary<string, DataItem>()) {}
       public new DataItem this[string key]
       {
         get
         {
           DataItem item;
           // A single TryGetValue lookup returns a hit and leaves a miss to be reported with its
           // key.
           if(TryGetValue(key,out item))
           {
             return item;
           }
           throw new Exception(ResourceStrings.gp(1812854941) + key + ResourceStrings.gp(1812854973));
         }
       }
     }
     /// <summary>
     /// Accumulates JavaScript source text for ScriptHost. scriptBody and ClassName must be set
     /// before any Emit call, because every call appends to scriptBody and most embed ClassName.
     /// </summary>
     public class ScriptBuilder
     {
       private string ClassName;
       private bool HasAlternateBinding;
       private StringBuilder scriptBody;
       /// <summary>
       /// Appends a line assigning a function to ClassName, the path separator string and subClass.
       /// The line ends with an open brace, so the matching closing text has to be appended later.
       /// </summary>
       public void EmitSubClass(string subClass)
       {
         scriptBody.AppendLine(ClassName + ResourceStrings.gp(1812818530) + subClass + " = function() {");
       }
       /// <summary>
       /// Builds one line from fixed fragments around objectName plus subClass, fieldName and
       /// getter, with objectName and fieldName each appearing twice.
       /// </summary>
       private void AppendPropertyDefinition(string objectName,string subClass,string fieldName, string getter)
       {
         scriptBody.AppendLine(ResourceStrings.gp(1812854988) + objectName + subClass + ResourceStrings.gp(1812855023) + fieldName + ResourceStrings.gp(1812854805) + getter + ResourceStrings.gp(1812854840) + objectName + ResourceStrings.gp(1812854823) + fieldName + ResourceStrings.gp(1812854828));
       }
       /// <summary>
       /// A null subClass adds nothing; otherwise a dot is prepended, so Lines becomes .Lines. The
       /// default getter is a script name that must resolve when the script runs. With
       /// HasAlternateBinding the same definition is also emitted for the object named Rec, so the
       /// field is reachable under both names.
       /// </summary>
       public void EmitProperty(string fieldName, string getter = "NavHelperFunction.GetFieldValue", string subClass = null)
       {
         subClass = subClass == null ? string.Empty : "." + subClass;
         AppendPropertyDefinition(ClassName,subClass,fieldName,getter);
         if(HasAlternateBinding)
         {
           AppendPropertyDefinition("Rec",subClass,fieldName,getter);
         }
       }
       /// <summary>
       /// StringBuilder.Append(object) calls the other builder's ToString, so its accumulated text
       /// is inlined here.
       /// </summary>
       public void EmitClass(Report.ScriptBuilder script)
       {
         scriptBody.Append(script);
       }
       public override string ToString()
       {
         return scriptBody.ToString();
       }
     }
     /// <summary>
     /// Runs script text on a Jint Engine and substitutes references registered during an
     /// evaluation into its string result; engine must be assigned before use.
     /// </summary>
     public class ScriptHost
     {
       private Engine engine;
       private List<string> pendingReferences;
       /// <summary>
       /// Runs the whole generated script once to define its objects. It then resets the engine's
       /// constraints, so defining them does not count against the next evaluation's limits.
       /// </summary>
       public void AddHostObject(Report.ScriptBuilder Builder)
       {
         engine.Execute(Builder.ToString());
         engine.ResetConstraints();
       }
       /// <summary>
       /// Binds hostObject as a global value named Name, so scripts can reach it directly.
       /// </summary>
       public void AddHostObject(object hostObject, string Name, bool Global = false)
       {
         engine.SetValue(Name,hostObject);
       }
       /// <summary>
       /// Queues a reference for the evaluation in progress. The list is created lazily, then
       /// consumed and cleared by EvaluateInternal.
       /// </summary>
       internal void RegisterReference(string reference)
       {
         if(pendingReferences==null)
           pendingReferences = new List<string>();
         pendingReferences.Add(reference);
       }
       /// <summary>
       /// Evaluates Code and converts the result with ToObject. Constraints are reset first, so
       /// each call starts with fresh limits.
       /// </summary>
       object EvaluateInternal(string Code)
       {
         object result;
         try
         {
           engine.ResetConstraints();
           JsValue value = engine.Evaluate(Code);
           // References queued while Code ran are detached, and the field is nulled before any
           // nested evaluation, so each nested call starts with an empty queue.
           if(pendingReferences != null)
           {
            List<string> references = pendingReferences;
            pendingReferences = null;
            // Substitution applies only to string results; any other result is returned as is, and
            // the queued references are dropped.
            string s = value.ToObject() as string;
            if(s != null)
             {
              // A fixed marker string is removed first. Each placeholder, made of a fixed prefix,
              // the reference and }~, is then replaced by the reference evaluated as code. A
              // non-string nested result becomes null, which StringBuilder.Replace treats as
              // empty, so the placeholder simply disappears.
              StringBuilder builder = new StringBuilder(s.Replace(ResourceStrings.gp(1812806020), string.Empty));
              foreach (string reference in references)
                builder.Replace(ResourceStrings.gp(1812854876)+reference+"}~",EvaluateInternal(reference) as string);
               result = builder.ToString();
             } else
             result = value.ToObject();
             return result;
           }
           result = value.ToObject();
         } catch(ReportAbortException abortException)
         {
           throw abortException;
         } catch(JavaScriptException scriptException)
         {
           if(Code == ResourceStrings.gp(1812854859))
              return EvaluateInternal(ResourceStrings.gp(1812854905));
           if(Code == ResourceStrings.gp(1812855711))
             return EvaluateInternal(ResourceStrings.gp(1812855739));
           throw new Exception(string.Format(ResourceStrings.gp(1812855769), scriptException.Error, scriptException.LineNumber, scriptException.Column));
         } catch(System.Exception exception)
         {
           throw exception.InnerException ?? exception;
         }
         finally 
         {
           // Runs on success and failure alike, so an evaluation never leaves queued references
           // for the next call.
           pendingReferences=null;
         }
         return result;
       }
       /// <summary>
       /// Runs Code only for its effects; the converted result is discarded.
       /// </summary>
       public void Execute(string Code)
       {
         EvaluateInternal(Code);
       }
       public object Evaluate(string Expression)
       {
         return EvaluateInternal(Expression);
       }
       public void DisposeScriptHost()
       {}
     }
     /// <summary>
     /// Integer codes 1 through 4. The same names carry different numbers than in LineTypeOption:
     /// Item is 1 here and 2 there, GlAccount is 4 here and 1 there. The two classes are not
     /// interchangeable.
     /// </summary>
     public class ServiceLineTypeOption
     {
       ///<summary>
       /// Item 
       ///</summary>
       public static int Item { get { return 1; } }
       ///<summary>
       /// Resource 
       ///</summary>
       public static int Resource { get { return 2; } }
       ///<summary>
       /// Cost 
       ///</summary>
       public static int Cost { get { return 3; } }
       ///<summary>
       /// G/L Account 
       ///</summary>
       public static int GlAccount { get { return 4; } }
     }
     ///<summary>
     /// Text watermark declaration 
     ///</summary>
     public class TextWatermarkProperties : ControlProperties
     {
       public TextWatermarkProperties() {}
       /// <summary>
       /// Returns this, so reflection over the runtime type includes Text along with the inherited
       /// members.
       /// </summary>
       internal override object This { get { return this; } }
       ///<summary>
       /// Watermark text 
       ///</summary>
       public string Text { internal get; set; }
     }
     public partial class TotalVar
     {
       internal string Expression;
       internal string Label;
       internal int[] Indexes;
       internal int[] Targets;
       /// <summary>
       /// Compiled once and shared by every instance; ParseAll creates one TotalVar per match of
       /// this pattern.
       /// </summary>
       static Regex TotalPattern = new Regex(ResourceStrings.gp(1812855651), RegexOptions.Compiled);
       /// <summary>
       /// Turns a bracketed list of 1-based numbers into 0-based indexes; null or empty text
       /// returns null. All leading [ and trailing ] are trimmed, a fixed replacement is applied,
       /// and the rest is split on commas. A token 3 becomes index 2, and a token that is not an
       /// integer throws an Exception naming Label and the token.
       /// </summary>
       int[] ParseIndexes(string text, string name)
       {
         if(string.IsNullOrEmpty(text))
           return null;
         text = text.TrimStart(new char[]{'['}).TrimEnd(new char[]{']'}).Replace(ResourceStrings.gp(1812855345), ResourceStrings.gp(1812805356));
         string[] parts = text.Split(new char[]{','});
         int[] indexes = new int[parts.Length];
         int i;
         for(i=0;i < indexes.Length;i++)
         {
           int index;
           if(!int.TryParse(parts[i],out index))
             throw new Exception(string.Format(ResourceStrings.gp(1812855352), Label, parts[i]));
           indexes[i] = index-1;
         }
         return indexes;
       }
       /// <summary>
       /// Returns one TotalVar per regex match, in text order. Text with no match yields an empty
       /// array, not null.
       /// </summary>
       static internal TotalVar[] ParseAll(string text)
       {
         MatchCollection matches = TotalPattern.Matches(text);
         TotalVar[] totals= new TotalVar[matches.Count];
         int count = 0;
         foreach(Match match in matches)
           totals[count++] = new TotalVar(match);
         return totals;
       }
     }
     /// <summary>
     /// Creates each watermark settings object on first access to its property. The internal fields
     /// stay null until then, so reading them directly shows whether a watermark was ever
     /// requested, without creating one.
     /// </summary>
     public class WatermarkProperties
     {
       internal TextWatermarkProperties textWatermark;
       internal ImageWatermarkProperties imageWatermark;
       ///<summary>
       /// Text watermark of PDF documents 
       ///</summary>
       public TextWatermarkProperties Text
       {
         get { return textWatermark ?? (textWatermark = new TextWatermarkProperties()); }
       }
       ///<summary>
       /// Image watermark of PDF documents 
       ///</summary>
       public ImageWatermarkProperties Image
       {
         get { return imageWatermark ?? (imageWatermark = new ImageWatermarkProperties()); }
       }
     }
     /// <summary>
     /// Record holding a single control id string after the kind byte.
     /// </summary>
     [Serializable()]
     internal sealed class tAutoFit : tBase
     {
       public string ControlId;
       public tAutoFit(string controlId)
       {
         ControlId = controlId;
       }
       public tAutoFit(BinaryReader reader)
       {
         ControlId = reader.ReadString();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.AutoFit;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(ControlId);
       }
     }
     /// <summary>
     /// Base of all stream records. WriteRecord writes GetRecordType as one byte, so every ItemKind
     /// used must fit in 0 to 255, then writes the subclass fields. The reading constructors start
     /// after that byte, so the reader must consume the kind first and choose the matching type.
     /// Each subclass must read its fields in the order and types its WriteFields writes, or every
     /// later record is misread.
     /// </summary>
     [Serializable()]
     internal abstract class tBase
     {
       public abstract ItemKind GetRecordType();
       protected abstract void WriteFields(BinaryWriter writer);
       public void WriteRecord(BinaryWriter writer)
       {
         writer.Write((Byte) GetRecordType());
         WriteFields(writer);
       }
     }
     /// <summary>
     /// Stores a DataSet as its XML schema and XML data strings, written after ControlId in that
     /// order. BinaryWriter rejects null strings, so all three must be non-null when written.
     /// </summary>
     [Serializable()]
     internal sealed class tDataSet : tBase
     {
       public string ControlId;
       public string XmlSchema;
       public string XmlDataSet;
       public tDataSet(string controlId, DataSet dataSet)
       {
         ControlId = controlId;
         XmlSchema = dataSet.GetXmlSchema();
         XmlDataSet = dataSet.GetXml();
       }
       public tDataSet(BinaryReader reader)
       {
         ControlId = reader.ReadString();
         XmlSchema = reader.ReadString();
         XmlDataSet = reader.ReadString();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.DataSet;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(ControlId);
         writer.Write(XmlSchema);
         writer.Write(XmlDataSet);
       }
     }
     /// <summary>
     /// Layout: ControlId string, then RealHeight as a 4-byte float.
     /// </summary>
     [Serializable()]
     internal sealed class tEmbeddedImage : tBase
     {
       public string ControlId;
       public float RealHeight;
       public tEmbeddedImage(string controlId, float realHeight)
       {
         ControlId = controlId;
         RealHeight = realHeight;
       }
       public tEmbeddedImage(BinaryReader reader)
       {
         ControlId = reader.ReadString();
         RealHeight = reader.ReadSingle();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.EmbeddedImage;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(ControlId);
         writer.Write(RealHeight);
       }
     }
     [Serializable()]
     internal sealed class tEndDataItem : tBase
     {
       public string DataItemId;
       internal tEndDataItem(string dataItemId)
       {
         DataItemId = dataItemId;
       }
       public tEndDataItem(BinaryReader reader)
       {
         DataItemId = reader.ReadString();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.EndDataItem;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(DataItemId);
       }
     }
     /// <summary>
     /// Layout: PageOffset as an 8-byte double.
     /// </summary>
     [Serializable()]
     internal sealed class tEndSection : tBase
     {
       public double PageOffset;
       public tEndSection(double pageOffset)
       {
         PageOffset = pageOffset;
       }
       public tEndSection(BinaryReader reader)
       {
         PageOffset = reader.ReadDouble();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.EndSection;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(PageOffset);
       }
     }
     /// <summary>
     /// Every string is written with null mapped to empty. On reading, only ControlId maps back to
     /// null; the others come back as empty strings, so a null in them does not survive the round
     /// trip. The constructor takes dataItemId before sectionId, matching the stream order.
     /// </summary>
     [Serializable()]
     internal sealed class tError : tBase
     {
       public string SectionId;
       public string DataItemId;
       public string ControlId;
       public string Property;
       public string Value;
       public string Error;
       public tError(string dataItemId, string sectionId, string controlId, string property, string value,string error)
       {
         DataItemId = dataItemId;
         SectionId = sectionId;
         ControlId = controlId;
         Property = property;
         Value = value;
         Error = error;
       }
       public tError(BinaryReader reader)
       {
         DataItemId = reader.ReadString();
         SectionId = reader.ReadString();
         ControlId = reader.ReadString();
         if(ControlId == string.Empty)
           ControlId = null;
         Property = reader.ReadString();
         Value = reader.ReadString();
         Error = reader.ReadString();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.Error;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(DataItemId ?? string.Empty);
         writer.Write(SectionId ?? string.Empty);
         writer.Write(ControlId ?? string.Empty);
         writer.Write(Property ?? string.Empty);
         writer.Write(Value ?? string.Empty);
         writer.Write(Error ?? string.Empty);
       }
     }
     /// <summary>
     /// Carries job-level print settings. The reading constructor throws if the stored
     /// ServerVersion differs from the version this code computes, so a stream is read only by a
     /// matching build.
     /// </summary>
     [Serializable()]
     internal sealed class tHeader : tBase
     {
       public string ServerVersion;
       public bool Landscape;
       public int Copies = 1;
       public Duplex Duplex;
       public bool ValidatePaperSource;
       public string Caption;
       public string TrialMessage;
       public tHeader(bool landscape, int copies, Duplex duplex, bool validatePaperSource, string caption, string trialMessage)
       {
         // The executing assembly's file version, or empty when UsesEmbededDll is set; the reading
         // constructor computes the same expression for comparison.
         ServerVersion = UsesEmbededDll ? string.Empty : System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
         Landscape = landscape;
         Copies = copies;
         Duplex = duplex;
         ValidatePaperSource = validatePaperSource;
         Caption = caption;
         TrialMessage = trialMessage;
       }
       public tHeader(BinaryReader reader)
       {
         Copies = 1;
         ServerVersion = reader.ReadString();
         string currentVersion = UsesEmbededDll ? string.Empty : System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
         // Checked before any other field is read, and the message includes both versions.
         if(ServerVersion != currentVersion)
           throw new System.Exception(string.Format(ResourceStrings.gp(1812856209), currentVersion, ServerVersion));
         Landscape = reader.ReadBoolean();
         Copies = reader.ReadInt32();
         // Duplex travels as a 32-bit int.
         Duplex = (Duplex)reader.ReadInt32();
         ValidatePaperSource = reader.ReadBoolean();
         Caption = reader.ReadString();
         TrialMessage = reader.ReadString();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.Header;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(ServerVersion);
         writer.Write(Landscape);
         writer.Write(Copies);
         writer.Write((int)Duplex);
         writer.Write(ValidatePaperSource);
         // Caption and TrialMessage are written directly, so neither may be null.
         writer.Write(Caption);
         writer.Write(TrialMessage);
       }
     }
     /// <summary>
     /// Key and value string pair; both must be non-null when written.
     /// </summary>
     [Serializable()]
     internal sealed class tHiddenInk : tBase
     {
       public string Key;
       public string Value;
       public tHiddenInk(string key, string value)
       {
         Key = key;
         Value = value;
       }
       public tHiddenInk(BinaryReader reader)
       {
         Key = reader.ReadString();
         Value = reader.ReadString();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.HiddenInk;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(Key);
         writer.Write(Value);
       }
     }
     /// <summary>
     /// Not sealed: tPageWatermark, tPdf and tSubPdf extend it. Image2 is written last, so a
     /// subclass adds its fields after the image on writing and reads them after base(reader).
     /// </summary>
     [Serializable()]
     internal class tImage : tBase
     {
       public string ControlId;
       public bool Cache;
       public float RealHeight;
       public bool CanBeDisposed;
       public ImageBytes Image2;
       public tImage(string controlId, ImageBytes image, float realHeight, bool canBeDisposed)
       {
         ControlId = controlId;
         Image2 = image;
         // New records always set Cache to true; only a record read back can carry a different
         // stored flag.
         Cache = true;
         RealHeight = realHeight;
         CanBeDisposed = canBeDisposed;
       }
       public tImage(BinaryReader reader)
       {
         ControlId = reader.ReadString();
         Cache = reader.ReadBoolean();
         RealHeight = reader.ReadSingle();
         CanBeDisposed = reader.ReadBoolean();
         Image2 = ImageBytes.xy(reader);
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.Image;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(ControlId);
         writer.Write(Cache);
         writer.Write(RealHeight);
         writer.Write(CanBeDisposed);
         // Image2.xy(writer) and ImageBytes.xy(reader) must agree on layout, because the image is
         // the last base field and later fields follow it directly.
         Image2.xy(writer);
       }
     }
     /// <summary>
     /// Layout: ControlId string, ImageNo as int32, RealHeight as float.
     /// </summary>
     [Serializable()]
     internal sealed class tImageRef : tBase
     {
       public string ControlId;
       public int ImageNo;
       public float RealHeight;
       public tImageRef(string controlId, int imageNo, float realHeight)
       {
         ControlId = controlId;
         ImageNo = imageNo;
         RealHeight = realHeight;
       }
       public tImageRef(BinaryReader reader)
       {
         ControlId = reader.ReadString();
         ImageNo = reader.ReadInt32();
         RealHeight = reader.ReadSingle();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.ImageRef;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(ControlId);
         writer.Write(ImageNo);
         writer.Write(RealHeight);
       }
     }
     /// <summary>
     /// Layout: DataItemId string, PageNo as int32, then the Landscape and LastPage booleans.
     /// </summary>
     [Serializable()]
     internal sealed class tNewPage : tBase
     {
       public string DataItemId;
       public int PageNo;
       public bool Landscape;
       public bool LastPage;
       public tNewPage(string dataItemId, int pageNo, bool landscape, bool lastPage)
       {
         DataItemId = dataItemId;
         PageNo = pageNo;
         Landscape = landscape;
         LastPage = lastPage;
       }
       public tNewPage(BinaryReader reader)
       {
         DataItemId = reader.ReadString();
         PageNo = reader.ReadInt32();
         Landscape = reader.ReadBoolean();
         LastPage = reader.ReadBoolean();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.NewPage;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(DataItemId);
         writer.Write(PageNo);
         writer.Write(Landscape);
         writer.Write(LastPage);
       }
     }
     /// <summary>
     /// An image record with empty control id, NaN height and CanBeDisposed false, plus PageNo.
     /// PageNo is written after the base fields and read after base(reader), keeping both sides
     /// aligned.
     /// </summary>
     [Serializable()]
     internal sealed class tPageWatermark : tImage
     {
       public int PageNo;
       public tPageWatermark(int pageNo, ImageBytes image) : base(string.Empty, image, float.NaN, false)
       {
         PageNo = pageNo;
       }
       public tPageWatermark(BinaryReader reader) : base(reader)
       {
         PageNo = reader.ReadInt32();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.PageWatermark;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         base.WriteFields(writer);
         writer.Write(PageNo);
       }
     }
     /// <summary>
     /// Two int32 values, bin number then page number, in the same order the constructor takes
     /// them.
     /// </summary>
     [Serializable()]
     internal sealed class tPaperSource : tBase
     {
       public int PaperBinNo;
       public int PageNo;
       public tPaperSource(int paperBinNo, int pageNo)
       {
         PaperBinNo = paperBinNo;
         PageNo = pageNo;
       }
       public tPaperSource(BinaryReader reader)
       {
         PaperBinNo = reader.ReadInt32();
         PageNo = reader.ReadInt32();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.PaperSource;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(PaperBinNo);
         writer.Write(PageNo);
       }
     }
     /// <summary>
     /// Reuses tImage's layout unchanged; only the kind byte differs. The format check on xx
     /// against ImageFormat2.Pdf happens when building, not when reading.
     /// </summary>
     [Serializable()]
     internal sealed class tPdf : tImage
     {
       public tPdf(ImageBytes image) : base(string.Empty, image, float.NaN, false)
       {
         if(image.xx != ImageCodec.ImageFormat2.Pdf)
           throw new Exception(ResourceStrings.gp(1812856314));
       }
       public tPdf(BinaryReader reader) : base(reader) {}
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.Pdf;
       }
     }
     /// <summary>
     /// Three int32 values in the order PdfNo, PdfPageNo, PageNo.
     /// </summary>
     [Serializable()]
     internal sealed class tPdfRef : tBase
     {
       public int PdfNo;
       public int PdfPageNo;
       public int PageNo;
       public tPdfRef(int pdfNo, int pdfPageNo, int pageNo)
       {
         PdfNo = pdfNo;
         PdfPageNo = pdfPageNo;
         PageNo = pageNo;
       }
       public tPdfRef(BinaryReader reader)
       {
         PdfNo = reader.ReadInt32();
         PdfPageNo = reader.ReadInt32();
         PageNo = reader.ReadInt32();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.PdfRef;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(PdfNo);
         writer.Write(PdfPageNo);
         writer.Write(PageNo);
       }
     }
     /// <summary>
     /// Layout: RowOffset as a 4-byte float.
     /// </summary>
     [Serializable()]
     internal sealed class tRowOffset : tBase
     {
       public float RowOffset;
       public tRowOffset(float rowOffset)
       {
         RowOffset = rowOffset;
       }
       public tRowOffset(BinaryReader reader)
       {
         RowOffset = reader.ReadSingle();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.RowOffset;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(RowOffset);
       }
     }
     /// <summary>
     /// ControlId, then RealHeight and ExtraSpace as floats.
     /// </summary>
     [Serializable()]
     internal sealed class tShape : tBase
     {
       public string ControlId;
       public float RealHeight;
       public float ExtraSpace;
       public tShape(string controlId, float realHeight, float extraSpace)
       {
         ControlId = controlId;
         RealHeight = realHeight;
         ExtraSpace = extraSpace;
       }
       public tShape(BinaryReader reader)
       {
         ControlId = reader.ReadString();
         RealHeight = reader.ReadSingle();
         ExtraSpace = reader.ReadSingle();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.Shape;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(ControlId);
         writer.Write(RealHeight);
         writer.Write(ExtraSpace);
       }
     }
     /// <summary>
     /// The constructor takes pageOffset before pageNo, but the stream holds PageNo as int32 before
     /// PageOffset as double. A null parent is written as empty and read back as null, so an empty
     /// parent id also returns as null.
     /// </summary>
     [Serializable()]
     internal sealed class tStartDataItem : tBase
     {
       public string DataItemId;
       public string ParentDataItemId;
       public int PageNo;
       public double PageOffset;
       public int Copies;
       public tStartDataItem(string dataItemId,string parentDataItemId, double pageOffset,int pageNo,int copies)
       {
         DataItemId = dataItemId;
         PageOffset = pageOffset;
         PageNo = pageNo;
         ParentDataItemId = parentDataItemId;
         Copies = copies;
       }
       public tStartDataItem(BinaryReader reader)
       {
         DataItemId = reader.ReadString();
         ParentDataItemId = reader.ReadString();
         if(ParentDataItemId == string.Empty)
           ParentDataItemId = null;
         PageNo = reader.ReadInt32();
         PageOffset = reader.ReadDouble();
         Copies = reader.ReadInt32();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.StartDataItem;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(DataItemId);
         writer.Write(ParentDataItemId ?? string.Empty);
         writer.Write(PageNo);
         writer.Write(PageOffset);
         writer.Write(Copies);
       }
     }
     /// <summary>
     /// Stream order: DataItemId, ParentDataItemId (null stored as empty), SectionId, PageOffset as
     /// double, Where as int32, MaxHeight as float. The default maxHeight is int.MaxValue converted
     /// to float, so 2147483647 rounds to 2147483648.
     /// </summary>
     [Serializable()]
     internal sealed class tStartSection : tBase
     {
       public string SectionId;
       public string DataItemId;
       public string ParentDataItemId;
       public double PageOffset;
       public float MaxHeight;
       public Report.WhereEnum Where;
       public tStartSection(string dataItemId,string parentDataItemId, string sectionId, double pageOffset, Report.WhereEnum where,float maxHeight = int.MaxValue)
       {
         DataItemId = dataItemId;
         SectionId = sectionId;
         ParentDataItemId = parentDataItemId;
         PageOffset = pageOffset;
         Where = where;
         MaxHeight = maxHeight;
       }
       public tStartSection(BinaryReader reader)
       {
         DataItemId = reader.ReadString();
         ParentDataItemId = reader.ReadString();
         if(ParentDataItemId == string.Empty)
           ParentDataItemId = null;
         SectionId = reader.ReadString();
         PageOffset = reader.ReadDouble();
         Where = (Report.WhereEnum)reader.ReadInt32();
         MaxHeight = reader.ReadSingle();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.StartSection;
       }
       override protected void WriteFields(BinaryWriter writer)
       {
         writer.Write(DataItemId);
         writer.Write(ParentDataItemId ?? string.Empty);
         writer.Write(SectionId);
         writer.Write(PageOffset);
         writer.Write((int)Where);
         writer.Write(MaxHeight);
       }
     }
     /// <summary>
     /// Same layout as tImage and the same Pdf format check as tPdf; only the kind byte differs.
     /// </summary>
     [Serializable()]
     internal sealed class tSubPdf : tImage
     {
       public tSubPdf(ImageBytes image) : base(string.Empty, image, float.NaN, false)
       {
         if(image.xx != ImageCodec.ImageFormat2.Pdf)
           throw new Exception(ResourceStrings.gp(1812856314));
       }
       public tSubPdf(BinaryReader reader) : base(reader) {}
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.SubPdf;
       }
     }
     [Serializable()]
     internal sealed partial class tText : tBase
     {
       public string ControlId;
       public string DataType;
       public string Text;
       public string ExcelText;
       public ControlProperties controlFormat;
       public float RealHeight;
       public tText(string controlId, string text, string excelText, string dataType, ControlProperties format, float realHeight)
       {
         ControlId = controlId;
         DataType = dataType;
         controlFormat = format;
         Text = text;
         ExcelText = excelText;
         RealHeight = realHeight;
       }
       /// <summary>
       /// Reads four strings, then the format text. An empty format means no ControlProperties;
       /// otherwise a new ControlProperties is filled by ApplyAssignments from that text.
       /// RealHeight follows as a float.
       /// </summary>
       public tText(BinaryReader reader)
       {
         ControlId = reader.ReadString();
         DataType = reader.ReadString();
         Text = reader.ReadString();
         ExcelText = reader.ReadString();
         string format = reader.ReadString();
         if(format != string.Empty)
         {
           controlFormat = new ControlProperties();
           controlFormat.ApplyAssignments(format);
         } else
           controlFormat = null;
         RealHeight = reader.ReadSingle();
       }
       [SpecialName]
       public override ItemKind GetRecordType()
       {
         return ItemKind.Text;
       }
     }
   }
}
