[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TuneBit.Tests;

/// <summary>
/// Each test gets a phone with a fresh data folder, seeded through the app's own stores, and
/// starts the app on it as the phone starts MainApplication.
/// </summary>
public abstract class PhoneTest : IDisposable
{
    protected readonly string Data = Directory.CreateTempSubdirectory("tunebit-").FullName;
    readonly List<Phone> _phones = new();

    protected PhoneTest() => Handset.UseData(Data);

    protected Phone Launch(IDictionary<string, string>? env = null)
    {
        var phone = Phone.Launch(Data, env);
        _phones.Add(phone);
        return phone;
    }

    /// <summary>Reads back what the app kept, as the next start would.</summary>
    protected void Reload() => Handset.UseData(Data);

    protected static Speaker Cached(string name, int n)
        => new(name, "SoundTouch 10", $"127.0.9.{n}", $"0CB2B7FF000{n}", $"http://127.0.9.{n}:8091/AVTransport/Control");

    protected static readonly Station Jazz = new("Jazz FM", "http://127.0.0.1:8095/stream/jazz");
    protected static readonly Station Nieuws = new("Nieuws 24", "http://127.0.0.1:8095/stream/nieuws");

    /// <summary>Waits until the condition holds, at most 15 s.</summary>
    protected static void Until(Func<bool> condition, string what)
    {
        for (var end = DateTime.UtcNow.AddSeconds(15); !condition(); Thread.Sleep(100))
            if (DateTime.UtcNow > end) Assert.Fail("never: " + what);
    }

    public virtual void Dispose()
    {
        foreach (var phone in _phones) phone.Stop();
        Directory.Delete(Data, true);
    }
}
