using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlveZa
{
public class ScriptValues
{
	internal Report.AddressRecord target;
	/// <summary>
	/// Reads go through getter and must have one set; writes are silently dropped when no setter is
	/// present.
	/// </summary>
	public object this[string key]
	{ 
		get { return getter(target, key); }
		set { if (setter != null) setter(target, key, value); }					
	}
	internal FieldReader getter;
	internal FieldWriter setter;

}
}
