/*
 * Holds a JSON-serializable threshold rule that tests a double against MinValue, or against
 * MinValue and MaxValue for the range modes, and builds a readable decision text. Only
 * ComparisonWay, MinValue and MaxValue raise PropertyChanged, and only when the new value differs
 * from the stored one. Compare reads whatever mode and bounds were last set. UnitConversion scales
 * only the numbers shown in the text, never the comparison itself.
 */
using Newtonsoft.Json;
using System.ComponentModel;
namespace SolviTra.Core.Infrastructure.DataStructures
{
    public class ComparisonCondition : INotifyPropertyChanged
    {
        [JsonProperty]
        public string ValueName { set; get; } = "";
        [JsonProperty]
        public ComparisonWay ComparisonWay {
            set
            {
                // Skipping equal values means setting the same mode again raises no notification.
                if (_comparisonWay == value)
                    return;
                _comparisonWay = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ComparisonWay)));
            }
            get => _comparisonWay; 
        }
        private ComparisonWay _comparisonWay = ComparisonWay.Greater ;

        [JsonProperty]
        public double MinValue
        {
            set
            {
                // With ==, assigning NaN always counts as a change, since NaN never equals itself.
                if (_minValue == value)
                    return;
                _minValue = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MinValue"));
            }
            get => _minValue;
        }
        private double _minValue = -9000;
        [JsonProperty]
        public double MaxValue
        {
            set
            {
                if (_maxValue == value)
                    return;
                _maxValue = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MaxValue"));
            }
            get => _maxValue;
        }
        private double _maxValue = 9000;
        /// <summary>
        /// Compare never reads ValueRangeMin or ValueRangeMax, and nothing here keeps MinValue or
        /// MaxValue inside them.
        /// </summary>
        [JsonProperty]
        public double ValueRangeMin { set; get; } = -10000;
        [JsonProperty]
        public double ValueRangeMax { set; get; } = 10000;

        [JsonProperty]
        public string Unit { set; get; } = "";

        [JsonProperty]
        public double UnitConversion { set; get; } = 1;

        [JsonProperty]
        public double TickFrequency { set; get; } = 1;

        /// <summary>
        /// Example: mode Greater, MinValue 5, value 7 and UnitConversion 2 return true with the
        /// text "10.0 &lt; 14.0". For a mode not matched below, the result is false and the text
        /// stays empty.
        /// </summary>
        public bool Compare(double value, out string decisionString)
        {
            var result = false;
            decisionString = "";
            switch (ComparisonWay)
            {
                case ComparisonWay.Less:
                    result = value < MinValue;
                    decisionString = $"{value * UnitConversion:0.0} < {MinValue * UnitConversion:0.0}";
                    break;
                case ComparisonWay.Greater:
                    result = value > MinValue;
                    decisionString = $"{MinValue * UnitConversion:0.0} < {value * UnitConversion:0.0}";
                    break;
                case ComparisonWay.InRange:
                    // Both bounds are inclusive, so a value exactly equal to MinValue or MaxValue
                    // satisfies both InRange and OutRange. If MinValue is above MaxValue, InRange
                    // can never be true.
                    result = value >= MinValue && value <= MaxValue;
                    decisionString = $"{MinValue * UnitConversion:0.0} < {value * UnitConversion:0.0} < {MaxValue * UnitConversion:0.0}";
                    break;
                case ComparisonWay.OutRange:
                    result = value <= MinValue || value >= MaxValue;
                    decisionString = $"{value * UnitConversion:0.0} < {MinValue * UnitConversion:0.0} and {MaxValue * UnitConversion:0.0} < {value * UnitConversion:0.0}";
                    break;
            }
            return result;
        }

        public event PropertyChangedEventHandler PropertyChanged;

    }
}
