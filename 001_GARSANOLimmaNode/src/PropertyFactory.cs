/*
 * Creates a dynamic TargetProtein column holding a DataDistributionValue, named and described
 * after the given distribution map. The map's Id is stored as SpecialValueTypeId to tie the column
 * to that map. The grid shows it as a column at the given position and width, numbers are
 * formatted with two decimals, and plots use box plots.
 */
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.EntityDataFramework;
using Thermo.PD.EntityDataFramework;

namespace GARSANO.LimmaNode
{
    public static class PropertyFactory
    {
        public static PropertyAccessor<TargetProtein> CreateNumericDataDistribution(DataDistributionMap<double> map, int position, int columnWidth)
        {
            var property = PropertyAccessorFactory.CreateDynamicPropertyAccessor<TargetProtein, DataDistributionValue>(
                new PropertyDescription()
                {
                    DisplayName = map.Name,
                    Description = map.Description,
                    FormatString = "F2",
                    DataPurpose = map.SemanticTerms
                });

            // special flags
            property.SpecialValueTypeName = "DataDistribution";
            property.SpecialValueTypeId = map.Id;
            property.GridDisplayOptions = new GridDisplayOptions()
            {
                GridCellControlGuid = "E1DBCC89-5060-4AD2-A957-411E42F891BB",
                DataVisibility = GridVisibility.Column,
                TextHAlign = GridCellHAlign.Near,
                VisiblePosition = position,
                ColumnWidth = columnWidth
            };

            // plotting
            property.PlottingOptions = new PlottingOptions() { PlotType = PlotType.Box };

            return property;
        }
    }
}
