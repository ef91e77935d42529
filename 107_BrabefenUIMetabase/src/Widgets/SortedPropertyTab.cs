using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms.Design;
using System.Collections;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.IO.Compression;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Brabefen.UI.Metabase.Widgets
{
	/// <summary>
	/// Custom PropertyTab which sorts properties by name.
	/// </summary>
	public class SortedPropertyTab : PropertyTab
	{
		/// <summary>
		/// Gets the name of this tab.
		/// </summary>
		public override string TabName
		{
			get { return "Properties"; }
		}

		/// <summary>
		/// Gets the icon/bitmap representing this property tab.
		/// </summary>
		public override Bitmap Bitmap
		{
			get
			{
				if (bitmap == null)
				{
					using (Image image = DeserializeFromBase64Text( img))
						bitmap = new Bitmap(image);
				}
				return bitmap;
			}
		}

		/// <summary>
		/// Gets the properties for a component using a specified array of attributes as a filter.
		/// </summary>
		/// <param name="component">An object to get properties for.</param>
		/// <param name="attributes">An array of attributes which is used as a filter.</param>
		/// <returns>A collection of properties for an object.</returns>
		public override PropertyDescriptorCollection GetProperties(object component, Attribute[] attributes)
		{
			PropertyDescriptorCollection properties;

			if(attributes == null)
				properties = TypeDescriptor.GetProperties(component);
			else
				properties = TypeDescriptor.GetProperties(component, attributes);

			PropertyDescriptor[] props = new PropertyDescriptor[properties.Count]; // for the QuickPropertyDescriptorCollection
			ArrayList sortedList = new ArrayList(properties.Count); // for sorting the properties

			// sort the properties and create the props array (obviously this could ALL be done with the ArrayList, but this
			// lets you write your own sort if you wanted, and i know that writing a sort that was FASTER than the one built
			// into arraylist was well beyond the scope of this codebase
			for(int i = 0; i < properties.Count; i++)
			{
				PropertyDescriptor prop = properties[i];
				props[i] = prop;
				sortedList.Add(prop);
			}
			sortedList.Sort(new PropertyNameComparer());

			ArrayList propNames = new ArrayList(sortedList.Count);
			foreach(PropertyDescriptor prop in sortedList)
			{
				propNames.Add(prop.Name);
			}

			QuickPropertyDescriptorCollection sorted = new QuickPropertyDescriptorCollection(props);
			return sorted.Sort((string[])propNames.ToArray(typeof(string)));
		}

		/// <summary>
		/// Gets the properties for a component.
		/// </summary>
		/// <param name="component">An object to get properties for.</param>
		/// <returns>A collection of properties for an object.</returns>
		public override PropertyDescriptorCollection GetProperties(object component)
		{
			return GetProperties(component, null);
		}
		
		// This is a hacked serialized image to make QuickProps look nice.
		// Read by DeserializeFromBase64Text() [see below]
		private string img = @"AAEAAAD/////AQAAAAAAAAAMAgAAAFRTeXN0ZW0uRHJhd2luZywgVmVyc2lvbj0xLjAuMzMwMC4wLCBDdWx0dXJlPW5ldXRyYWwsIFB1YmxpY0tleVRva2VuPWIwM2Y1ZjdmMTFkNTBhM2EFAQAAABVTeXN0ZW0uRHJhd2luZy5CaXRtYXABAAAABERhdGEHAgIAAAAJAwAAAA8DAAAA9gAAAAJCTfYAAAAAAAAANgAAACgAAAAIAAAACAAAAAEAGAAAAAAAAAAAAMQOAADEDgAAAAAAAAAAAAD///////////////////////////////////9ZgABZgADzPz/zPz/zPz9AgP//////////gAD/gAD/AAD/AAD/AACKyub///////+AAACAAAAAAP8AAP8AAP9AgP////////9ZgABZgABz13hz13hz13hAgP//////////gAD/gACA/wCA/wCA/wAA//////////+AAACAAAAAAP8AAP8AAP9AgP////////////////////////////////////8L";

		private Bitmap bitmap;

		private static Image DeserializeFromBase64Text(string text)
		{
			byte[] serializedIcon = Convert.FromBase64String(text);

			MemoryStream ms = new MemoryStream(serializedIcon);
			IFormatter formatter = new BinaryFormatter();
			formatter.Binder = new BitmapBinder();
			Image icon = (Image)formatter.Deserialize(ms);
			ms.Close();
			return icon;
		}

		/// <summary>
		/// Restricts deserialization to bitmaps.
		/// </summary>
		private sealed class BitmapBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(Bitmap).FullName)
					return typeof(Bitmap);
				throw new SerializationException("Unexpected type in serialized image: " + typeName);
			}
		}

		/// <summary>
		/// Orders property descriptors by name.
		/// </summary>
		private sealed class PropertyNameComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				return string.Compare(((PropertyDescriptor)x).Name, ((PropertyDescriptor)y).Name);
			}
		}
	}
}
