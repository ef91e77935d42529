/*
 * Forwards each call on a Castle DynamicProxy interface proxy to every wrapped instance in turn
 * and merges the outcome. Intercept sorts the method by return type; synchronous calls run through
 * reflection one instance at a time, while Task-returning calls become delegates that one returned
 * task awaits in sequence. ReturnValueOption picks the first or last non-default result, and
 * ErrorStrategy decides whether an instance's exception stops the loop or is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Interception.Unity
{
	internal class CompositeInterceptor<T> : IInterceptor
		where T : class
	{
		private readonly IEnumerable<T> _instances;
		private readonly ReturnValueOption _returnValueOption;
		private readonly ErrorStrategy _errorStrategy;

		public CompositeInterceptor(IEnumerable<T> instances, ReturnValueOption returnValueOption, ErrorStrategy errorStrategy)
		{
			Guard.ArgumentNotNull(instances, nameof(instances));

			_returnValueOption = returnValueOption;
			_instances = instances;
			_errorStrategy = errorStrategy;
		}

		public void Intercept(IInvocation invocation)
		{
			MethodInfo method = invocation.GetConcreteMethod();
			// A value exists for any non-void, non-Task type or for a generic Task: int and
			// Task<string> give true, void and plain Task give false.
			var hasReturnValue = method.ReturnType != typeof(void) && !typeof(Task).IsAssignableFrom(method.ReturnType) ||
		                         typeof (Task).IsAssignableFrom(method.ReturnType) && method.ReturnType.IsGenericType;
			var isAsync = typeof(Task).IsAssignableFrom(method.ReturnType);

			// Methods that produce a value must be given a TakeFirstNonDefault or
			// TakeLastNonDefault option.
			if (hasReturnValue && _returnValueOption == ReturnValueOption.NoReturnValue)
				throw new InvalidOperationException($"Method {method.Name} has return value, but ReturnValueOption.NoReturnValue was specified");

			if (isAsync)
				HandleAsyncMethod(invocation, hasReturnValue);
			else
				HandleSyncMethod(invocation, hasReturnValue);		
		}

		private void HandleSyncMethod(IInvocation invocation, bool hasReturnValue)
		{
			MethodInfo method = invocation.GetConcreteMethod();
			// Seeding the return value with the type's default means the proxy returns 0 or null
			// when no instance yields anything else.
			object defaultValue = hasReturnValue ? GetDefaultValue(method.ReturnType) : null;

			if (hasReturnValue)
				invocation.ReturnValue = defaultValue;

			foreach (T instance in _instances)
			{
				try
				{
					var result = method.Invoke(instance, invocation.Arguments);

					// With TakeLastNonDefault the loop keeps overwriting, so instances returning
					// 0, 5, 7 for an int give 7, while TakeFirstNonDefault stops at 5.
					if (hasReturnValue && !Equals(result, defaultValue))
					{
						invocation.ReturnValue = result;

						if (_returnValueOption == ReturnValueOption.TakeFirstNonDefault)
							return;
					}
				}
				catch (TargetInvocationException tie)
				{
					// Rethrowing the inner exception through ExceptionDispatchInfo keeps its
					// original stack trace instead of the reflection wrapper.
					if (_errorStrategy != ErrorStrategy.ContinueOnError)
						ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
				}
			}
		}

		private void HandleAsyncMethod(IInvocation invocation, bool hasReturnValue)
		{
			MethodInfo mi = invocation.GetConcreteMethod();
			var taskDelegates = new List<Func<Task>>();

			foreach (T instance in _instances)
			{
				try
				{
					// Each instance call is wrapped in a delegate, so nothing runs until the
					// returned task awaits it.
					taskDelegates.Add(() => (Task) mi.Invoke(instance, invocation.Arguments));
				}
				catch (Exception)
				{
					if (_errorStrategy != ErrorStrategy.ContinueOnError) throw;				
				}
			}

			if (hasReturnValue)
			{
				// GetValue is reached by reflection because C is known only at runtime; for
				// Task<int> it is closed over int.
				MethodInfo valueMethod = GetType().GetMethod("GetValue", BindingFlags.NonPublic | BindingFlags.Instance)
				                                  .MakeGenericMethod(mi.ReturnType.GenericTypeArguments);
				invocation.ReturnValue = valueMethod.Invoke(this, new object[] { taskDelegates, _returnValueOption });
			}
			else 
			{
				invocation.ReturnValue = WhenAllWithErrorStrategy(taskDelegates);
			}
		}

		/// <summary>
		/// Instances run one after another, each awaited before the next starts.
		/// </summary>
		private async Task WhenAllWithErrorStrategy(IEnumerable<Func<Task>> taskDelegates)
		{
			foreach (Func<Task> taskDelegate in taskDelegates)
			{
				try
				{
					await taskDelegate().ConfigureAwait(false);
				}
				catch (Exception)
				{
					if (_errorStrategy != ErrorStrategy.ContinueOnError) throw;
				}
			}
		}

		private async Task<C> GetValue<C>(IEnumerable<Func<Task>> taskDelegates, ReturnValueOption option)
		{
			var value = default(C);

			foreach (Func<Task> taskDelegate in taskDelegates)
			{
				try
				{
					var taskValue = await ((Task<C>) taskDelegate()).ConfigureAwait(false);

					// The null check comes first because a reference-type result may be null, and
					// calling Equals on it would throw.
					if (taskValue != null && !taskValue.Equals(default(C)))
					{
						value = taskValue;

						if (option == ReturnValueOption.TakeFirstNonDefault)
							break;
					}

				}
				catch (Exception)
				{
					if (_errorStrategy != ErrorStrategy.ContinueOnError) throw;
				}
			}

			return value;
		}

		/// <summary>
		/// Value types get a boxed zero-initialised instance and reference types get null.
		/// </summary>
		private static object GetDefaultValue(Type t)
		{
			if (t.IsValueType)
				return Activator.CreateInstance(t);

			return null;
		}
	}
}
