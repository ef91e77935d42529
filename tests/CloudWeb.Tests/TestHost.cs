using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Castle.DynamicProxy;
using Microsoft.Owin.Hosting;
using Owin;

namespace CloudWeb.Tests
{
    /// <summary>An OWIN pipeline self-hosted on 127.0.0.1 at a free port, with a client pointed at it.</summary>
    public sealed class TestHost : IDisposable
    {
        private readonly IDisposable _app;

        public TestHost(Action<IAppBuilder> configure)
        {
            Uri = new Uri($"http://127.0.0.1:{FreePort()}/");
            _app = WebApp.Start(new StartOptions(Uri.ToString()), configure);
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = Uri, Timeout = TimeSpan.FromSeconds(10) };
        }

        public Uri Uri { get; }
        public HttpClient Client { get; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Client.Dispose();
            _app.Dispose();
        }
    }

    /// <summary>Interface fakes: each call goes to a handler keyed by member name; calls are recorded.</summary>
    public class Fake<T> : IInterceptor where T : class
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();
        private readonly Dictionary<string, Func<IInvocation, object>> _members = new Dictionary<string, Func<IInvocation, object>>();

        public Fake() { Object = Generator.CreateInterfaceProxyWithoutTarget<T>(this); }

        public T Object { get; }
        public List<IInvocation> Calls { get; } = new List<IInvocation>();

        public Fake<T> On(string member, Func<IInvocation, object> answer) { _members[member] = answer; return this; }

        public void Intercept(IInvocation invocation)
        {
            Calls.Add(invocation);
            var name = invocation.Method.IsSpecialName ? invocation.Method.Name.Substring(4) : invocation.Method.Name;
            if (_members.TryGetValue(name, out var answer))
                invocation.ReturnValue = answer(invocation);
            else if (invocation.Method.ReturnType.IsValueType && invocation.Method.ReturnType != typeof(void))
                invocation.ReturnValue = Activator.CreateInstance(invocation.Method.ReturnType);
        }
    }
}
