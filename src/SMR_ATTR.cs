/*
 * Holds one named attribute as a string value with enabled, editable and decimal flags, and can
 * copy itself. When the decimal flag is set, the Value setter stores only strings that parse as
 * invariant-culture numbers and silently ignores the rest; ValueAsDouble reads the stored string
 * back as a number.
 */
using System;

namespace SpectrumAnalyzerControl
{
    public class SMR_ATTR
    {
        String _tag = "ATTR";
        String _name = "Name";
        String _value = "Value";
        bool _enabled = true;
        bool _editable = true;
        bool _decimal;

        /// <summary>
        /// Stores value directly without the numeric check; Editable starts true and Decimal false
        /// until set afterwards.
        /// </summary>
        public SMR_ATTR(String tag, String displayName, String value, bool enabled)
        {
            _tag = tag;
            _name = displayName;
            _value = value;
            _enabled = enabled;
        }
        /// <summary>
        /// Editable and Decimal are not constructor parameters, so they are copied after
        /// construction; without that the copy would revert to true and false.
        /// </summary>
        public SMR_ATTR clone()
        {
            SMR_ATTR newATTR = new SMR_ATTR(_tag, _name, _value, _enabled);
            newATTR.Editable = _editable;
            newATTR.Decimal = _decimal;
            return newATTR;
        }
        public override string ToString()
        {
            return "SM Report Attribute : Tag=" + _tag + " Name=" + _name + " Value=" + _value + " Enabled=" + _enabled.ToString() + " Editable=" + _editable.ToString();
        }
        public String TAG
        {
            get
            {
                return _tag;
            }
        }
        public String Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        public String Value
        {
            get
            {
                return _value;
            }
            set
            {
                try
                {
                    // The parse result is discarded and serves only as a test: "3.5" is stored,
                    // but "3,5" throws, the catch swallows it and the old value stays. A null
                    // string converts to 0 and is stored.
                    if (_decimal)
                    {
                        Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    _value = value;
                }
                catch { }

            }
        }
        public Double ValueAsDouble
        {
            get
            {
                try
                {
                    // Works whether or not Decimal is set; unparseable text yields NaN instead of
                    // throwing, and a null value gives 0.
                    return Convert.ToDouble(_value, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch { return Double.NaN; }

            }
        }
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }
        public bool Editable
        {
            get
            {
                return _editable;
            }
            // Only a flag; the Value setter does not consult it.
            set
            {
                _editable = value;
            }
        }
        public bool Decimal
        {
            get
            {
                return _decimal;
            }
            // Turning this on does not recheck the value already stored, so earlier non-numeric
            // text remains.
            set
            {
                _decimal = value;
            }
        }
    }
}
