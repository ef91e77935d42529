// Plain stand-in for Unity's interception extension (Microsoft.Practices.Unity.InterceptionExtension of
// Unity.Interception 3.5, not served): the behaviour and call-handler contracts, a call's invocation and return,
// and the delegates that hand a call on to the next behaviour in the pipeline.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Microsoft.Practices.Unity.InterceptionExtension
{
    public interface IParameterCollection : IList
    {
    }

    public interface IMethodReturn
    {
        IParameterCollection Outputs { get; }
        object ReturnValue { get; set; }
        Exception Exception { get; set; }
    }

    public interface IMethodInvocation
    {
        IParameterCollection Inputs { get; }
        IParameterCollection Arguments { get; }
        object Target { get; }
        MethodBase MethodBase { get; }
        IMethodReturn CreateMethodReturn(object returnValue, params object[] outputs);
        IMethodReturn CreateExceptionMethodReturn(Exception ex);
    }

    public delegate IMethodReturn InvokeInterceptionBehaviorDelegate(IMethodInvocation input, GetNextInterceptionBehaviorDelegate getNext);

    public delegate InvokeInterceptionBehaviorDelegate GetNextInterceptionBehaviorDelegate();

    public delegate IMethodReturn InvokeHandlerDelegate(IMethodInvocation input, GetNextHandlerDelegate getNext);

    public delegate InvokeHandlerDelegate GetNextHandlerDelegate();

    public interface IInterceptionBehavior
    {
        IMethodReturn Invoke(IMethodInvocation input, GetNextInterceptionBehaviorDelegate getNext);
        IEnumerable<Type> GetRequiredInterfaces();
        bool WillExecute { get; }
    }

    public interface ICallHandler
    {
        IMethodReturn Invoke(IMethodInvocation input, GetNextHandlerDelegate getNext);
        int Order { get; set; }
    }
}
