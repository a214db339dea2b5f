/*
 * Builds fresh Chart.js configuration objects for bar and doughnut charts through ChartJs.Blazor
 * and leaves Data for the caller to fill. Both bar builders share GetPlainBarOptions. They differ
 * only in which axis list gets the numeric count axis from GetCountAxis. Every call creates new
 * objects, so a page can change one chart's config without affecting another.
 */
using System.Collections.Generic;
using System.Drawing;
using ChartJs.Blazor.BarChart;
using ChartJs.Blazor.BarChart.Axes;
using ChartJs.Blazor.Common;
using ChartJs.Blazor.Common.Axes;
using ChartJs.Blazor.Common.Axes.Ticks;
using ChartJs.Blazor.Common.Enums;
using ChartJs.Blazor.PieChart;
using ChartJs.Blazor.Util;

namespace Fendetro.Reporter.App.Helpers
{
    /// <summary>
    /// Chart configs with no data yet: no legend on the bars, counts from zero in whole steps,
    /// tooltips in the chart's colour.
    /// </summary>
    public static class ChartHelper
    {
        public static BarConfig GetPlainHorizontalBarChartConfig(Color color)
        {
            // The true argument makes this a horizontal bar chart, so counts run along the x axis
            // and categories down the y axis.
            var config = new BarConfig(true);
            config.Options = GetPlainBarOptions(color, new List<CartesianAxis> { GetCountAxis() }, new List<CartesianAxis> { new BarCategoryAxis() });
            return config;
        }

        public static BarConfig GetPlainVerticalBarChartConfig(Color color)
        {
            // Vertical bars: categories along x, counts up y.
            var config = new BarConfig();
            config.Options = GetPlainBarOptions(color, new List<CartesianAxis> { new BarCategoryAxis() }, new List<CartesianAxis> { GetCountAxis() });
            return config;
        }

        public static PieConfig GetPlainDoughnutChartConfig(Color color)
        {
            // The true argument selects the doughnut type; unlike the bar charts, this chart shows
            // its legend, on the right.
            var config = new PieConfig(true);
            config.Options = new PieOptions
            {
                Responsive = true,
                Legend = new Legend { Position = Position.Right },
                Tooltips = new Tooltips { BackgroundColor = ColorUtil.FromDrawingColor(color) }
            };
            return config;
        }

        private static BarOptions GetPlainBarOptions(Color color, List<CartesianAxis> xAxes, List<CartesianAxis> yAxes)
        {
            return new BarOptions
            {
                Responsive = true,
                Legend = new Legend { Display = false },
                Tooltips = new Tooltips { BackgroundColor = ColorUtil.FromDrawingColor(color) },
                Scales = new BarScales { XAxes = xAxes, YAxes = yAxes }
            };
        }

        private static CartesianAxis GetCountAxis()
        {
            return new BarLinearCartesianAxis
            {
                Ticks = new LinearCartesianTicks { BeginAtZero = true, Precision = 0 }
            };
        }
    }
}
