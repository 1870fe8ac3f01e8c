using Torritix.TechHub.Common;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Interface for the Audio Input and Output Retriever.
/// </summary>
public interface IAudioInputOutputRetriever
{ 
    /// <summary>
    /// Caller can cancel the collection through the token; returns records in the shared
    /// hardware-data format.
    /// </summary>
    List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
}
