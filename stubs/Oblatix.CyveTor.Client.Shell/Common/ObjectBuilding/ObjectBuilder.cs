// Stand-in for the desktop UI shell's object builder (WPF client, not rebuilt): calls the public
// constructor with the most parameters, each resolved through the service locator.
using System.Linq;
using Oblatix.CyveTor.Shared.Ioc;

namespace Oblatix.CyveTor.Common.ObjectBuilding
{
	public class ObjectBuilder : IObjectBuilder
	{
		private readonly IServiceLocator _serviceLocator;

		public ObjectBuilder(IServiceLocator serviceLocator)
		{
			_serviceLocator = serviceLocator;
		}

		public T Build<T>()
		{
			var constructor = typeof(T).GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
			var arguments = constructor.GetParameters().Select(p => _serviceLocator.Get(p.ParameterType)).ToArray();
			return (T)constructor.Invoke(arguments);
		}
	}
}
