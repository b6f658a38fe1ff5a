/*
 * Supplies a sparkline's sample values and raises SamplesChanged when they change.
 */
using System;
using System.Collections.Generic;

namespace WelneLia.Models
{
    public interface ISparklineSampleSource
    {
        IReadOnlyList<double> GetSamples();
        event EventHandler SamplesChanged;
    }
}
