/*
 * Runs Python-like scripts through Script.run and checks their printed output for classes. A
 * shared class source declares a base class with a counter and a class attribute, a derived class
 * that calls the base constructor and method explicitly, and an unrelated class. The tests cover
 * inheritance, static methods, class attributes, the errors for missing members, foreign self and
 * bad declarations, and the datetime module.
 */
using Xunit;

public class ClassTests
{
    /// <summary>
    /// Every constructor raises Animal.count, Bird's too through its explicit Animal.__init__ call,
    /// so after one Animal and one Bird, total() gives 2.
    /// </summary>
    const string animals = @"
class Animal:
    count = 0
    kind = ""animal""

    def __init__(self, name, legs=4):
        self.name = name
        self.legs = legs
        Animal.count += 1

    def speak(self):
        return self.name + "" makes a sound""

    def describe(self):
        return self.name + "" has "" + str(self.legs) + "" legs""

    @staticmethod
    def total():
        return Animal.count

class Bird(Animal):
    def __init__(self, name):
        Animal.__init__(self, name, 2)
        self.flies = 1

    def speak(self):
        return self.name + "" sings; "" + Animal.speak(self)

class Rock:
    def __init__(self):
        self.mass = 9
";

    [Fact]
    public void BaseAndDerivedClassesWithMembersStaticsAndMethods()
    {
        string output = Script.run(animals + @"
def main():
    a = Animal(""Rex"")
    b = Bird(""Tweety"")
    print(a.speak())
    print(b.speak())
    print(b.describe(), b.flies)
    a.legs = 3
    Animal.kind = ""beast""
    print(a.describe(), Animal.total(), Animal.kind, a)
");
        Assert.Equal("Rex makes a sound\nTweety sings; Tweety makes a sound\nTweety has 2 legs 1\nRex has 3 legs 2 beast <class Animal>\n", output);
    }

    [Fact]
    public void MissingMemberAndForeignSelfReportTheirErrors()
    {
        string output;
        // This overload returns the exit code, 1 on a script error, and puts the printed text in
        // output, which ends with the error message.
        Assert.Equal(1, Script.run(animals + "\ndef main():\n    print(Bird(\"b\").wings)\n", out output));
        Assert.EndsWith("Invalid object member\n", output);
        // A base-class method called with an instance of an unrelated class is refused.
        Script.run(animals + "\ndef main():\n    Animal.speak(Rock())\n", out output);
        Assert.EndsWith("Invalid superclass\n", output);
        Script.run(animals + "\ndef main():\n    x = 5\n    print(x.name)\n", out output);
        Assert.EndsWith("Invalid object instance\n", output);
    }

    [Fact]
    public void ClassDeclarationErrors()
    {
        string output;
        Script.run("class A(Nope):\n    pass\n\ndef main():\n    pass\n", out output);
        // Declaration errors name the line of the header, here 1 for the class and 2 for the
        // method.
        Assert.EndsWith("line 1: No superclass by this name\n", output);
        Script.run("class A:\n    def f(x):\n        pass\n\ndef main():\n    pass\n", out output);
        Assert.EndsWith("line 2: Non-static member function requires first 'self' parameter\n", output);
    }

    [Fact]
    public void DatetimeFromFieldsAndNow()
    {
        string output = Script.run(@"
import datetime

def main():
    d = datetime.datetime(2024, 3, 15, 10, 30, 5)
    print(d.timestamp(), d.weekday(), d.ctime(), d.strftime(""%Y-%m-%d %H:%M:%S""))
    u = datetime.datetime.utcfromtimestamp(1710498605)
    print(u.year, u.month, u.day, u.hour, u.minute, u.second)
    n = datetime.datetime.now()
    print(n.year)
    f = datetime.datetime.fromtimestamp(1709214330)
    print(f.second, f.microsecond, datetime.datetime(2024, 1, 1, 0, 0, 0, 123456).strftime(""Today is %A %f 100%%""))
");
        // Fields 2024-03-15 10:30:05 give timestamp 1710498605, and utcfromtimestamp turns that
        // back into the same fields; weekday 4 is Friday. now() is checked only by year against
        // the host clock.
        Assert.Equal("1710498605 4 Fri Mar 15 10:30:05 2024 2024-03-15 10:30:05\n2024 3 15 10 30 5\n" + System.DateTime.Now.Year + "\n30 0 Today is Monday 123456 100%\n", output);
    }
}
