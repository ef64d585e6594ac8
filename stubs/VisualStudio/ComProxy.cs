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
		readonly Type[] _Interfaces;
		public readonly object Target;

		ComProxy(object target, Type[] interfaces) : base(typeof(MarshalByRefObject))
		{
			Target = target;
			_Interfaces = interfaces;
		}

		public static T Wrap<T>(object target, params Type[] more) => (T)Wrap(target, new[] { typeof(T) }.Concat(more).ToArray());

		/// <summary>
		/// The target as the first interface, castable to all of them.
		/// </summary>
		public static object Wrap(object target, params Type[] interfaces)
		{
			if (target == null || interfaces[0].IsInstanceOfType(target))
				return target;
			return new ComProxy(target, interfaces).GetTransparentProxy();
		}

		/// <summary>
		/// The plain object behind a proxy, or the object itself.
		/// </summary>
		public static object Unwrap(object obj) => RemotingServices.IsTransparentProxy(obj) && RemotingServices.GetRealProxy(obj) is ComProxy p ? p.Target : obj;

		public string TypeName { get => _Interfaces[0].FullName; set { } }

		public bool CanCastTo(Type fromType, object o) => _Interfaces.Any(fromType.IsAssignableFrom) || fromType.IsInstanceOfType(Target);

		public override IMessage Invoke(IMessage msg)
		{
			var call = (IMethodCallMessage)msg;
			var method = (MethodInfo)call.MethodBase;
			var args = call.Args.Select(Unwrap).ToArray();
			var name = method.Name;
			try
			{
				var result = Call(name, args);
				if (method.ReturnType.IsInterface)
					result = Wrap(result, method.ReturnType);
				else if (method.ReturnType.IsEnum)
					result = Enum.ToObject(method.ReturnType, result);
				return new ReturnMessage(method.ReturnType == typeof(void) ? null : result, args, args.Length, call.LogicalCallContext, call);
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

		/// <summary>
		/// Calls the target's method of that name and parameter count; ref and out values are
		/// written back into args.
		/// </summary>
		object Call(string name, object[] args)
		{
			var m = Target.GetType().GetMethods().FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
			if (m == null)
				throw new NotImplementedException(Target.GetType().Name + " has no " + name);
			var types = m.GetParameters().Select(x => x.ParameterType.IsByRef ? x.ParameterType.GetElementType() : x.ParameterType).ToArray();
			for (int i = 0; i < args.Length; i++)
				if (args[i] is Enum && !types[i].IsEnum)
					args[i] = Convert.ChangeType(args[i], types[i]);
			return m.Invoke(Target, args);
		}
	}
}
