// Stand-in of the host's study, grouping and quantification types and its proteomics entities,
// written from the nodes' calls: plain data that the host fills in.
using System.Collections.Generic;
using Thermo.Magellan.EntityDataFramework;

namespace Thermo.Magellan.StudyManagement.DataObjects
{
    public enum StudyVariableKind
    {
        Isobaric,
        Sample
    }

    public class StudyVariable
    {
        public string Name { get; set; }
        public StudyVariableKind Kind { get; set; }
    }

    public class FactorOption
    {
        public string ValueString { get; set; }
    }

    public class FactorValue
    {
        public StudyVariable Factor { get; set; }
        public FactorOption OptionValue { get; set; }
    }

    public class Sample
    {
        public string Name { get; set; }
        public string SampleType { get; set; }
        public List<FactorValue> FactorValues { get; set; } = new List<FactorValue>();
    }

    public class StudyDefinition
    {
        public List<Sample> Samples { get; set; } = new List<Sample>();
    }

    public class SampleInfo
    {
        public string SampleName { get; set; }
        public string StudyVariablesBasedSampleName { get; set; }
    }

    public class SampleGroup
    {
        public string SampleGroupName { get; set; }
        public SampleInfo[] Samples { get; set; }
    }

    public class QuanRatio
    {
        public SampleGroup Numerator { get; set; }
        public SampleGroup Denominator { get; set; }
        public string RatioName => $"{this.Numerator.SampleGroupName}/{this.Denominator.SampleGroupName}";
    }

    public class GroupingAndQuantificationAnalysisDefinitionExtension
    {
        public List<QuanRatio> QuanRatios { get; set; } = new List<QuanRatio>();
        public List<StudyVariable> StudyVariablesForGrouping { get; set; } = new List<StudyVariable>();
    }
}

namespace Thermo.Magellan.Proteomics
{
    /// <summary>
    /// A higher number is a higher confidence.
    /// </summary>
    public enum MatchConfidence
    {
        Low = 1,
        Medium = 2,
        High = 3
    }

    public enum MasterProteinAssessment
    {
        IsMasterProtein
    }
}

namespace Thermo.PD.EntityDataFramework
{
    public class TargetProtein : DynamicEntity
    {
        public long UniqueSequenceID { get; set; }
        public string Accession { get; set; }
    }

    public class TargetPeptideGroup : DynamicEntity
    {
    }

    public class TargetPeptideSpectrumMatch : DynamicEntity
    {
    }

    public class TargetPeptideIsoformGroup : DynamicEntity
    {
    }
}

namespace Thermo.Magellan.Utilities
{
    public static class Range
    {
        public static Range<T> Create<T>(T lowerLimit, T upperLimit)
        {
            return new Range<T>(lowerLimit, upperLimit);
        }
    }

    public class Range<T>
    {
        public Range(T lowerLimit, T upperLimit)
        {
            this.LowerLimit = lowerLimit;
            this.UpperLimit = upperLimit;
        }

        public T LowerLimit { get; }
        public T UpperLimit { get; }
    }
}
