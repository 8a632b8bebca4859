/*
 * Wraps a target behind a proxy generated at runtime for interface T. Each call hands func a thunk
 * that runs the real method on the target, so func decides whether it runs and can act before or
 * after it.
 */
using System;
using System.Reflection;

namespace MileZo.Interceptron;

public class InterceptronDispatchProxy : DispatchProxy
{
    public static T GetDispatchProxy<T>(T target,
        Func<Func<object>, object> func)
        where T : class
    {
        if (func is null)
        {
            throw new ArgumentNullException(nameof(func), "构造InterceptronDispatchProxy时,func不允许为空");
        }

        var proxy = Create<T, InterceptronDispatchProxy>() as InterceptronDispatchProxy;
        proxy!._target = target;
        proxy._func = func;
        return proxy as T;
    }

    private object _target;
    private Func<Func<object>, object> _func;

    protected override object Invoke(MethodInfo targetMethod, object[] args)
    {
        // The method is invoked through reflection, so exceptions thrown by the target reach func
        // wrapped in TargetInvocationException.
        return _func(() => targetMethod.Invoke(_target, args));
    }
}
