/*
 * Holds a list of custom weight scale settings that raises PropertyChanged whenever the list is
 * replaced, and converts that list to and from XML text. Serialize writes only the list, and
 * Deserialize reads that same list shape back into a new instance.
 */
namespace CylaLia.ProcessForce.WeightScaleBase
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Xml.Serialization;

    public class CustomWeightScaleSettings : INotifyPropertyChanged
    {
        private List<CustomWeightScaleSetting> _Parameters;

        public List<CustomWeightScaleSetting> Parameters
        {
            get => _Parameters;
            set
            {
                // Only replacing the whole list raises a notification; adding or removing items in
                // the current list does not.
                _Parameters = value;
                OnPropertyChanged("Parameters");
            }
        }

        public CustomWeightScaleSettings()
        {
            Parameters = new List<CustomWeightScaleSetting>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public string Serialize()
        {
            var xmls = new XmlSerializer(typeof(List<CustomWeightScaleSetting>));
            using (StringWriter textWriter = new StringWriter())
            {
                // The root element is the list itself, not this wrapper class, which is the shape
                // Deserialize expects.
                xmls.Serialize(textWriter, _Parameters);
                return textWriter.ToString();
            }
        }

        public static CustomWeightScaleSettings Deserialize(string xml)
        {
            XmlSerializer xmls = new XmlSerializer(typeof(List<CustomWeightScaleSetting>));
            using (TextReader textReader = new StringReader(xml))
            {
                // This goes through the setter, but the new object has no subscribers yet, so no
                // event reaches anyone.
                return new CustomWeightScaleSettings { Parameters = (List<CustomWeightScaleSetting>)xmls.Deserialize(textReader) };
            }
        }
    }
}
