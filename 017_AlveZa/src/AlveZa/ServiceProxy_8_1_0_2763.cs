/*
 * Subclass of ServiceProxy that adds only an empty public constructor.
 */
namespace AlveZa
{
public class ServiceProxy_8_1_0_2763 : ServiceProxy
{
	public ServiceProxy_8_1_0_2763()
	{
	}
}
}
