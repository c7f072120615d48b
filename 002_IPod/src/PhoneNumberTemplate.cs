/*
 * A plain data holder with no logic: three string settings (international code, international
 * prefix and city prefix) and two lengths, for the city code and for the number. All are freely
 * settable with no validation.
 */
namespace IPod
{
    public class PhoneNumberTemplate
    {
        string _internationalCode;

        public string InternationalCode
        {
            get { return _internationalCode; }
            set { _internationalCode = value; }
        }
        string _internationalPrefix;

        public string InternationalPrefix
        {
            get { return _internationalPrefix; }
            set { _internationalPrefix = value; }
        }
        string _cityPrefix;

        public string CityPrefix
        {
            get { return _cityPrefix; }
            set { _cityPrefix = value; }
        }
        /// <summary>
        /// Both lengths are long and default to 0 until assigned, and nothing here rejects negative
        /// values.
        /// </summary>
        long _cityCodeLength;

        public long CityCodeLength
        {
            get { return _cityCodeLength; }
            set { _cityCodeLength = value; }
        }
        long _numberLength;

        public long NumberLength
        {
            get { return _numberLength; }
            set { _numberLength = value; }
        }
    }
}
