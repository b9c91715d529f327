/*
 * Exposes values through a string indexer that forwards every read and write to delegates bound to
 * one script context; writes are dropped when no setter delegate was given.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlveZa
{
public class ScriptValues
{
	internal Report.NavRecordBase ScriptContext;
	internal ScriptValues(Report.NavRecordBase context, ValueProvider getter, FieldAction setter)
	{
		ScriptContext = context;
		this.getter = getter;
		this.setter = setter;
	}
	public object this[string key]
	{ 
		get { return getter(ScriptContext, key); }
		set { if (setter != null) setter(ScriptContext, key, value); }					
	}
	internal ValueProvider getter;
	internal FieldAction setter;

}
}
