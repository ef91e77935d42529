using System;
using System.Collections.Generic;
using System.Linq;
using Castle.DynamicProxy;

namespace Brabefen.Cloud.Interception.Unity
{
	/// <summary>
	/// Builder for composition of interfaces
	/// </summary>
	/// <typeparam name="T">Any interface type</typeparam>
	public class CompositeBuilder<T>
		where T : class
	{
		private ReturnValueOption _returnValueOption;
		private ErrorStrategy _errorStrategy;
		private IEnumerable<T> _instances = new List<T>();

		/// <summary>
		/// Empty public constructor
		/// </summary>
		public CompositeBuilder()
		{
			if (!typeof(T).IsInterface)
				throw new InvalidOperationException($"{typeof(T).FullName} is not an interface");
		}

		/// <summary>
		/// Any number of instances of <see cref="T"/>
		/// </summary>
		/// <param name="instances">A collection of <see cref="T"/></param>
		/// <returns>An instance of the current CompositeBuilder for further processing</returns>
		public CompositeBuilder<T> For(params T[] instances)
		{
			_instances = _instances.Union(instances);

			return this;
		}

		/// <summary>
		/// How to deal with errors thrown by the instances
		/// </summary>
		/// <returns>An instance of the current CompositeBuilder for further processing</returns>
		public CompositeBuilder<T> WithErrorStrategy(ErrorStrategy errorStrategy)
		{
			_errorStrategy = errorStrategy;

			return this;
		}

		/// <summary>
		/// What to do with results from method executions
		/// </summary>
		public CompositeBuilder<T> HandleReturnValues(ReturnValueOption returnValueOption)
		{
			_returnValueOption = returnValueOption;
			
			return this;
		}

		/// <summary>
		/// Build an instance of <see cref="T"/>
		/// </summary>
		public T Build()
		{
			if (!_instances.Any())
				throw new InvalidOperationException(
					"Instances for composite were not specified, please use For<T> method with one or more instance T");

			var generator = new ProxyGenerator();
			var interceptor = new CompositeInterceptor<T>(_instances, _returnValueOption, _errorStrategy);
			return generator.CreateInterfaceProxyWithoutTarget<T>(interceptor);
		}
	}
}
