/*
 * Logs each intercepted method call through an ITraceEventProvider, serving both as a Unity
 * interception behavior and as a call handler over the same InvokeDelegate path. Before the call
 * it traces the method name, arguments and a new GUID call token. Afterwards it traces, under the
 * same token, either the exception or the return value with any out parameters. For Task-returning
 * methods the outcome is logged from a continuation once the task finishes, so the call itself
 * returns without waiting.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Microsoft.Practices.Unity.InterceptionExtension;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Interception.Unity
{
	public class LoggingInterceptor : IInterceptionBehavior, ICallHandler
	{
		private readonly ITraceEventProvider _logger;

		public LoggingInterceptor(ITraceEventProvider logger)
		{
			Guard.ArgumentNotNull(logger, nameof(logger));
			_logger = logger;
		}

		public bool WillExecute => true;

		public int Order { get; set; }

		public IEnumerable<Type> GetRequiredInterfaces()
		{
			return Type.EmptyTypes;
		}

		public IMethodReturn Invoke(IMethodInvocation input, GetNextInterceptionBehaviorDelegate getNext)
		{
			return InvokeDelegate(input, getNext);
		}

		public IMethodReturn Invoke(IMethodInvocation input, GetNextHandlerDelegate getNext)
		{
			return InvokeDelegate(input, getNext);
		}

		private IMethodReturn InvokeDelegate(IMethodInvocation input, Delegate getNext)
		{
			// Constructors arrive as a MethodBase that is not a MethodInfo, so they pass through
			// without logging.
			if (!(input.MethodBase is MethodInfo))
				return InvokeGetNext(input, getNext);

			// The token ties the entry trace to its matching result or error trace.
			var callToken = Guid.NewGuid();
			string fullmethodname = $"{input.MethodBase.ReflectedType.Name}.{input.MethodBase.Name}";
			_logger.TraceDetails(
				fullmethodname + "<=(" + $"{GetParameterString(input.Arguments)}){Environment.NewLine} call token=" + callToken, new object[0]);
			var ret = ((MethodInfo) input.MethodBase).ReturnType;

			IMethodReturn msg = InvokeGetNext(input, getNext);

			if (msg.Exception != null)
			{
				_logger.TraceError(msg.Exception, callToken);
				return msg;
			}

			// A null task falls through to the synchronous branch and logs an empty return value.
			if (typeof(Task).IsAssignableFrom(ret) && msg.ReturnValue != null)
			{
				HandleTask((Task)msg.ReturnValue, callToken, fullmethodname);
			}
			else
			{
				var returnString = $"{fullmethodname}" + "=> " + Convert.ToString(msg.ReturnValue);

				if (msg.Outputs.Count > 0)
					returnString += " out(" + GetParameterString(msg.Outputs) + ")";

				_logger.TraceDetails($"{returnString}{Environment.NewLine} call token ={callToken}", new object[0]);
			}
			return msg;
		}

		private static IMethodReturn InvokeGetNext(IMethodInvocation input, Delegate getNext)
		{
			// The getNext delegate is invoked first to obtain the next stage, which is then called
			// with the input and getNext.
			return (IMethodReturn)((Delegate)getNext.DynamicInvoke()).DynamicInvoke(input, getNext);
		}

		private void HandleTask(Task task, Guid callToken, string fullMethodName)
		{
			// The continuation is not awaited, and the task handed back to the caller is the
			// original one.
			task.ContinueWith(t =>
			{
				if (t.IsFaulted)
				{
					_logger.TraceError(t.Exception, callToken);
				}
				else if (t.IsCanceled)
				{
					_logger.TraceDetails($"{fullMethodName}" + $"=>Task was canceled{Environment.NewLine} call token =" + callToken, new object[0]);
				}
				else if (t.GetType().IsGenericType && t.GetType().GetGenericTypeDefinition() == typeof(Task<>))
				{
					// Result is read by reflection because the task's type argument is unknown
					// here.
					var result = t.GetType().GetProperty("Result").GetValue(t);
					_logger.TraceDetails($"{fullMethodName}" + "=> " + Convert.ToString(result) + $"{Environment.NewLine} call token =" + callToken, new object[0]);
				}
				else
				{
					_logger.TraceDetails($"{fullMethodName}" + $"=>{Environment.NewLine} call token =" + callToken, new object[0]);
				}
			});
		}
		
		/// <summary>
		/// Parameters are joined with ", ", so three values a, b, c give "a, b, c" and an empty
		/// collection gives an empty string.
		/// </summary>
		private string GetParameterString(IParameterCollection parameters)
		{
			var ret = new StringBuilder();
			for (int i = 0; i < parameters.Count; i++)
			{
				ret.Append(parameters[i]);
				if (i != parameters.Count - 1)
					ret.Append(", ");
			}
			return ret.ToString();
		}
	}
}
