using System;
using System.Globalization;
using System.IO;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Data;

namespace ActOutlookAddIn.Dialogs
{
	/// <summary>
	/// A true value gives the user image. A false or null value gives no image.
	/// </summary>
	public class IsUserToImageTypeConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return null;
			
			// A non-bool value throws here instead of returning null.
			if((bool)value)
				return GetUserImage();//owner type is user so get the users image to display

			return null;//no image for group
		}
		/// <summary>
		/// gets the user image as a BitmapImage
		/// requires a reference to System.Windows.PresentationCore
		/// </summary>
		BitmapImage GetUserImage()
		{
			var src = new BitmapImage();
			src.BeginInit();
			var stream = new MemoryStream();
			Properties.Resources.userImage.Save(stream, ImageFormat.Png);
			// Save leaves the position at the end, so rewind it or the image reads nothing.
			stream.Seek(0, SeekOrigin.Begin);
			src.StreamSource = stream;
			src.EndInit();
			return src;
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// One-way only. UnsetValue tells the binding that no value was produced.
			return DependencyProperty.UnsetValue;
		}
	}
}
