/*
 * Builds a proxy for MultiMethodTarget through Activator, saves the module and creates an
 * instance, then calls foo and bar with several argument types. Because Main is outside the class,
 * C# binds every call at compile time to the public object-typed foo or bar and boxes each
 * argument.
 */
using System;
using MultiMethods;
using Activator = MultiMethods.Activator;

public enum EnumT {One, Two};

public class MultiMethodTarget {
    /// <summary>
    /// Only this overload and bar(object, object) are public and virtual; the protected overloads
    /// cannot be called from Main.
    /// </summary>
    [MultiMethod]
    public virtual void foo(object o) { 
        Console.WriteLine("object is {0}", o); 
    }

    protected void foo(bool b) { 
        Console.WriteLine("bool is {0}", b); 
    }

    protected void foo(char x) { 
        Console.WriteLine("char is {0}", x); 
    }
    protected void foo(int x) { 
        Console.WriteLine("int is {0}", x); 
    }
    protected void foo(double x) { 
        Console.WriteLine("double is {0}", x); 
    }

    protected void foo(decimal x) { 
        Console.WriteLine("decimal is {0}", x); 
    }

    protected void foo(EnumT x) { 
        Console.WriteLine("enum is {0}", x); 
    }

    [MultiMethod]
    public virtual void bar(object a, object b) { 
        Console.WriteLine("bar(object, object)"); 
    }
    protected void bar(long x, int y) { 
        Console.WriteLine("bar(long, int)"); 
    }
    protected void bar(int x, long y) { 
        Console.WriteLine("bar(int, long)"); 
    }
    protected void bar(long x, float y) { 
        Console.WriteLine("bar(long, float)"); 
    }
}
class Test {
    public static void Main(string[] args) {
        Activator.GetProxy(typeof(MultiMethodTarget));
        Activator.SaveModule();
        // The cast throws InvalidCastException unless CreateInstance returns a MultiMethodTarget
        // or subclass.
        MultiMethodTarget a = (MultiMethodTarget)Activator.CreateInstance(typeof(MultiMethodTarget));

        bool b = true;    
        short s = 10;
        uint u = 10u;
        float f = 1.0F;
        
        a.foo(EnumT.One);
        a.foo(b);
        // short, float and uint match no overload exactly.
        a.foo(s);
        a.foo(f);
        a.foo(u);

        // Each bar call compiles to bar(object, object).
        a.bar(s, float.MaxValue);
        a.bar(1L, 1);
        a.bar(s, 'a');
    }
}
