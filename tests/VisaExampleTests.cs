using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace VISAExample.Tests
{
/// <summary>
/// The window's jobs, run through the form on the VISA replacement and 3458A stand-in in stubs/
/// </summary>
public class VisaExampleTests
{
   private static readonly double[] voltages={1.25,-0.5,2.0,0.125,3.5,-1.75,0.0};

   public VisaExampleTests()
   {
      string input=Path.GetTempFileName();
      File.WriteAllLines(input,voltages.Select(v => v.ToString("R",System.Globalization.CultureInfo.InvariantCulture)));
      Environment.SetEnvironmentVariable("DMM_INPUT",input);
      // The flag is static, so a connect in one test would otherwise still be set when the next
      // test starts.
      VisaExample.Globls.connected=false;
   }

   private static T Control<T>(VisaExample form, string name)
   {
      // The controls are non-public instance fields; a wrong name makes GetField return null and
      // the call throw.
      return (T)typeof(VisaExample).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(form);
   }

   [Fact]
   public void SelectAddressConnects()
   {
      using (VisaExample form=new VisaExample())
      {
         form.Show();
         Control<Button>(form,"SelectAddress").PerformClick();
         Assert.True(VisaExample.Globls.connected);
      }
   }

   [Theory]
   [InlineData("RealTime")]
   [InlineData("Post")]
   public void GetReadingsShowsStatistics(string processing)
   {
      // The burst of 100 readings takes the voltages in order, from the top again.
      double[] readings=Enumerable.Range(0,100).Select(i => voltages[i%voltages.Length]).ToArray();
      double mean=readings.Average();
      double sdev=Math.Sqrt(readings.Sum(r => (r-mean)*(r-mean))/(readings.Length-1));
      using (VisaExample form=new VisaExample())
      {
         form.Show();
         Control<RadioButton>(form,processing).PerformClick();
         Control<Button>(form,"GetReadings").PerformClick();
         Assert.Equal("100",Control<TextBox>(form,"Nsamp").Text);
         Assert.Equal(sdev,double.Parse(Control<TextBox>(form,"Sdev").Text),9);
         Assert.Equal(mean,double.Parse(Control<TextBox>(form,"Mean").Text),9);
         Assert.Equal(readings.Max(),double.Parse(Control<TextBox>(form,"Upper").Text),9);
         Assert.Equal(readings.Min(),double.Parse(Control<TextBox>(form,"Lower").Text),9);
      }
   }

   [Theory]
   [InlineData("GPIB")]
   [InlineData("GPIB0::5")]
   public void SelectAddressRejectsAddress(string address)
   {
      int messages=0;
      using (VisaExample form=new VisaExample())
      using (Timer closer=new Timer())
      {
         form.Show();
         // Closes each message box that OpenPort shows.
         closer.Interval=100;
         closer.Tick+=delegate
         {
            // ToList copies the list first, since closing a form changes OpenForms.
            foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f!=form).ToList())
            {
               open.Close();
               messages++;
            }
         };
         closer.Start();
         Control<TextBox>(form,"addrType").Text=address;
         Control<Button>(form,"SelectAddress").PerformClick();
         Assert.Equal(1,messages);
         Assert.Equal("GPIB0::22",Control<TextBox>(form,"addrType").Text);
         Assert.False(VisaExample.Globls.connected);
      }
   }
}
}
