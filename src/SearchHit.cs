using System.Collections.Generic;

namespace TuneBitsApp;

/// <summary>One search hit (column data for the results).</summary>
public record SearchHit(Station Station, string Country, string Language,
                        List<string> Tags, int Bitrate, string Codec);
