// Plain stand-in for the 3458A digital multimeter at GPIB0::22, for machines without the meter: it
// takes only the commands that VisaExample sends. The voltages at its terminals come from the text
// file that the environment variable DMM_INPUT names, one voltage a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// 3458A stand-in: commands in, replies out, each reply ending with carriage return and line feed
/// </summary>
public class Dmm3458A
{
   public Queue<string> Output=new Queue<string>();

   private Queue<string> errors=new Queue<string>();
   private List<double> memory=new List<double>();
   private int nrdgs=1;
   private bool mathStat=false;
   // Statistics registers; sumSquares holds the sum of squared deviations from the mean.
   private int nsamp;
   private double mean, sumSquares, upper, lower;

   /// <summary>
   /// Carries out one message: commands joined by ';', each a keyword and comma-separated
   /// parameters.
   /// </summary>
   public void Message(string text)
   {
      foreach (string command in text.Split(';'))
      {
         string[] words=command.Trim().Split(new char[] {' '},2);
         string[] args=words.Length>1 ? words[1].Split(',') : new string[0];
         switch (words[0])
         {
            case "ID?":
               Reply("3458A");
               break;
            case "PRESET":
               mathStat=false;
               memory.Clear();
               ClearStat();
               break;
            case "NRDGS":
               nrdgs=int.Parse(args[0],CultureInfo.InvariantCulture);
               break;
            case "MEM":
               memory.Clear();
               break;
            case "TRIG":
               if (args[0]=="SGL")
                  Burst();
               break;
            case "TARM":
            case "MFORMAT":
            case "OFORMAT":
            case "APER":
               break;
            case "MATH":
               // Statistics in real time, as each reading is taken.
               mathStat=args[0]=="STAT";
               ClearStat();
               break;
            case "MMATH":
               // Statistics over the readings in memory.
               ClearStat();
               foreach (double reading in memory)
                  Stat(reading);
               break;
            case "RMATH":
               Reply(Register(args[0]));
               break;
            case "ERRSTR?":
               Reply(errors.Count>0 ? errors.Dequeue() : "0,\"NO ERROR\"");
               break;
            default:
               errors.Enqueue("1,\"UNDEFINED COMMAND "+words[0]+"\"");
               break;
         }
      }
   }

   /// <summary>
   /// Takes one burst of NRDGS readings into memory, from the top of the input file again when
   /// the burst needs more.
   /// </summary>
   private void Burst()
   {
      string[] lines=File.ReadAllLines(Environment.GetEnvironmentVariable("DMM_INPUT"));
      for (int i=0; i<nrdgs; i++)
      {
         double reading=double.Parse(lines[i%lines.Length],CultureInfo.InvariantCulture);
         memory.Add(reading);
         if (mathStat)
            Stat(reading);
      }
   }

   private void ClearStat()
   {
      nsamp=0;
      mean=sumSquares=upper=lower=0;
   }

   private void Stat(double reading)
   {
      nsamp++;
      upper=nsamp==1 ? reading : Math.Max(upper,reading);
      lower=nsamp==1 ? reading : Math.Min(lower,reading);
      double delta=reading-mean;
      mean+=delta/nsamp;
      sumSquares+=delta*(reading-mean);
   }

   private string Register(string name)
   {
      if (name=="NSAMP")
         return nsamp.ToString(CultureInfo.InvariantCulture);
      double value;
      if (name=="SDEV")
         value=nsamp>1 ? Math.Sqrt(sumSquares/(nsamp-1)) : 0;
      else if (name=="MEAN")
         value=mean;
      else if (name=="UPPER")
         value=upper;
      else if (name=="LOWER")
         value=lower;
      else
      {
         errors.Enqueue("2,\"UNDEFINED MATH REGISTER "+name+"\"");
         return "0";
      }
      return value.ToString("R",CultureInfo.InvariantCulture);
   }

   private void Reply(string text)
   {
      Output.Enqueue(text+"\r\n");
   }
}
