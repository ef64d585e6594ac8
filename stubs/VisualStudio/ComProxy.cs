// Part of the Visual Studio stand-in: exposes a plain object as a Visual Studio interface (the
// EnvDTE ones and the project model's), calling the object's member of the same name, so a
// stand-in class holds only the members the project's code calls. Enums cross it as numbers.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudioStandIn
{
	public class ComProxy : RealProxy, IRemotingTypeInfo
	{
		readonly Type _Interface;
		public readonly object Target;

		ComProxy(object target, Type iface) : base(typeof(MarshalByRefObject))
		{
			Target = target;
			_Interface = iface;
		}

		public static T Wrap<T>(object target) => (T)Wrap(target, typeof(T));

		public static object Wrap(object target, Type iface)
		{
			if (target == null || iface.IsInstanceOfType(target))
				return target;
			return new ComProxy(target, iface).GetTransparentProxy();
		}

		/// <summary>
		/// The plain object behind a proxy, or the object itself.
		/// </summary>
		public static object Unwrap(object obj) => RemotingServices.IsTransparentProxy(obj) && RemotingServices.GetRealProxy(obj) is ComProxy p ? p.Target : obj;

		public string TypeName { get => _Interface.FullName; set { } }

		public bool CanCastTo(Type fromType, object o) => fromType.IsAssignableFrom(_Interface) || fromType.IsInstanceOfType(Target);

		public override IMessage Invoke(IMessage msg)
		{
			var call = (IMethodCallMessage)msg;
			var method = (MethodInfo)call.MethodBase;
			var args = call.Args.Select(Unwrap).ToArray();
			var name = method.Name;
			try
			{
				object result;
				if (name.StartsWith("get_") && args.Length == 0)
					result = Target.GetType().GetProperty(name.Substring(4)) is PropertyInfo p ? p.GetValue(Target) : Call(name, args);
				else
					result = Call(name, args);
				if (method.ReturnType.IsInterface)
					result = Wrap(result, method.ReturnType);
				else if (method.ReturnType.IsEnum)
					result = Enum.ToObject(method.ReturnType, result);
				return new ReturnMessage(method.ReturnType == typeof(void) ? null : result, null, 0, call.LogicalCallContext, call);
			}
			catch (TargetInvocationException ex)
			{
				return new ReturnMessage(ex.InnerException, call);
			}
			catch (Exception ex)
			{
				return new ReturnMessage(ex, call);
			}
		}

		object Call(string name, object[] args)
		{
			var m = Target.GetType().GetMethods().FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
			if (m == null)
				throw new NotImplementedException(Target.GetType().Name + " has no " + name);
			var types = m.GetParameters().Select(x => x.ParameterType).ToArray();
			return m.Invoke(Target, args.Select((a, i) => a is Enum ? Convert.ChangeType(a, types[i]) : a).ToArray());
		}
	}
}
