// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace FellowOakDicom;

/// <summary>Builds the service container the library resolves its image and transcoder managers from.</summary>
public sealed class DicomSetupBuilder
{
    private readonly IServiceCollection _services = new ServiceCollection();
    private bool _skipValidation;

    /// <summary>The container of the last <see cref="Build"/>, or null before it.</summary>
    internal static IServiceProvider? Services { get; private set; }

    public DicomSetupBuilder RegisterServices(Action<IServiceCollection> register)
    {
        register(_services);
        return this;
    }

    /// <summary>Turns off the value-length checks on values set in a data set.</summary>
    public DicomSetupBuilder SkipValidation()
    {
        _skipValidation = true;
        return this;
    }

    public void Build()
    {
        DicomValidation.Enabled = !_skipValidation;
        Services = _services.BuildServiceProvider();
    }
}

/// <summary>Registers the library's services.</summary>
public static class DicomServiceCollectionExtensions
{
    public static IServiceCollection AddFellowOakDicom(this IServiceCollection services)
    {
        services.TryAddSingleton<IImageManager, RawImageManager>();
        services.TryAddSingleton<ITranscoderManager, NativeTranscoderManager>();
        return services;
    }

    public static IServiceCollection AddImageManager<T>(this IServiceCollection services) where T : class, IImageManager =>
        services.Replace(ServiceDescriptor.Singleton<IImageManager, T>());

    public static IServiceCollection AddTranscoderManager<T>(this IServiceCollection services) where T : class, ITranscoderManager =>
        services.Replace(ServiceDescriptor.Singleton<ITranscoderManager, T>());
}

/// <summary>Checks that text values fit the maximum length of their VR (PS3.5 6.2).</summary>
internal static class DicomValidation
{
    public static bool Enabled { get; set; } = true;

    private static readonly Dictionary<string, int> MaxLength = new()
    {
        ["AE"] = 16, ["AS"] = 4, ["CS"] = 16, ["DA"] = 18, ["DS"] = 16, ["DT"] = 54, ["IS"] = 12,
        ["LO"] = 64, ["PN"] = 64, ["SH"] = 16, ["TM"] = 28, ["UI"] = 64,
    };

    public static void Check(DicomTag tag, string vr, IEnumerable<string> values)
    {
        if (!Enabled || !MaxLength.TryGetValue(vr, out var max)) return;
        // A person name's limit is per component group (alphabetic=ideographic=phonetic).
        foreach (var v in vr == "PN" ? values.SelectMany(v => v.Split('=')) : values)
            if (v.Length > max) throw new DicomDataException($"{tag}: '{v}' exceeds the {max} characters a {vr} value may hold.");
    }
}
