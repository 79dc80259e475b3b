// Working replacement for the VISA library's visa32 class, for machines without VISA: only the
// members that VisaExample calls, with constant values of its own. Sessions are kept in memory,
// and the one instrument is the 3458A stand-in (Dmm3458A) at GPIB0::22::INSTR.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// VISA calls on resource managers and instrument sessions held by this process
/// </summary>
public class visa32
{
   public const int VI_ATTR_TERMCHAR=1;
   public const int VI_ATTR_TERMCHAR_EN=2;
   public const int VI_ATTR_TMO_VALUE=3;

   private const int VI_SUCCESS=0;
   private const int VI_ERROR_INV_OBJECT=-1;
   private const int VI_ERROR_RSRC_NFOUND=-2;
   private const int VI_ERROR_TMO=-3;
   private const int VI_ERROR_INV_FMT=-4;
   private const int VI_ERROR_NSUP_ATTR=-5;

   /// <summary>
   /// An open session: the instrument it talks to and the attributes that govern its reads.
   /// </summary>
   private class Session
   {
      public int rm;
      public Dmm3458A instrument;
      public int termChar=10;
      public bool termCharEnabled=false;
      public int timeout=2000;
   }

   private static int lastHandle=0;
   private static Dictionary<int,List<int>> managers=new Dictionary<int,List<int>>();
   private static Dictionary<int,Session> sessions=new Dictionary<int,Session>();
   // The stand-in meter at primary address 22 on GPIB0, the meter's factory address.
   private static Dmm3458A meter=new Dmm3458A();

   public static int viOpenDefaultRM(out int sesn)
   {
      sesn=++lastHandle;
      managers[sesn]=new List<int>();
      return VI_SUCCESS;
   }

   public static int viOpen(int sesn, string viDesc, int mode, int timeout, out int vi)
   {
      vi=0;
      if (!managers.ContainsKey(sesn))
         return VI_ERROR_INV_OBJECT;
      if (viDesc!="GPIB0::22::INSTR")
         return VI_ERROR_RSRC_NFOUND;
      vi=++lastHandle;
      Session session=new Session();
      session.rm=sesn;
      session.instrument=meter;
      sessions[vi]=session;
      managers[sesn].Add(vi);
      return VI_SUCCESS;
   }

   public static int viClose(int vi)
   {
      Session session;
      if (sessions.TryGetValue(vi,out session))
      {
         sessions.Remove(vi);
         managers[session.rm].Remove(vi);
         return VI_SUCCESS;
      }
      if (!managers.ContainsKey(vi))
         return VI_ERROR_INV_OBJECT;
      // Closing a resource manager closes the sessions it opened.
      foreach (int handle in managers[vi])
         sessions.Remove(handle);
      managers.Remove(vi);
      return VI_SUCCESS;
   }

   public static int viSetAttribute(int vi, int attrName, int attrValue)
   {
      Session session;
      if (!sessions.TryGetValue(vi,out session))
         return VI_ERROR_INV_OBJECT;
      if (attrName==VI_ATTR_TERMCHAR)
         session.termChar=attrValue;
      else if (attrName==VI_ATTR_TERMCHAR_EN)
         session.termCharEnabled=attrValue!=0;
      else if (attrName==VI_ATTR_TMO_VALUE)
         session.timeout=attrValue;
      else
         return VI_ERROR_NSUP_ATTR;
      return VI_SUCCESS;
   }

   public static int viPrintf(int vi, string writeFmt)
   {
      Session session;
      if (!sessions.TryGetValue(vi,out session))
         return VI_ERROR_INV_OBJECT;
      // The text before the newline is one message to the instrument.
      int end=writeFmt.IndexOf('\n');
      session.instrument.Message(end<0 ? writeFmt : writeFmt.Substring(0,end));
      return VI_SUCCESS;
   }

   public static int viScanf(int vi, string readFmt, out int arg)
   {
      arg=0;
      string number;
      int status=ReadNumber(vi,@"[-+]?\d+",out number);
      if (status==VI_SUCCESS)
         arg=int.Parse(number,CultureInfo.InvariantCulture);
      return status;
   }

   public static int viScanf(int vi, string readFmt, out double arg)
   {
      arg=0;
      string number;
      int status=ReadNumber(vi,@"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?",out number);
      if (status==VI_SUCCESS)
         arg=double.Parse(number,NumberStyles.Float,CultureInfo.InvariantCulture);
      return status;
   }

   public static int viScanf(int vi, string readFmt, StringBuilder arg)
   {
      // %Nt reads up to and including the termination character, at most N characters.
      Match count=Regex.Match(readFmt,@"^%(\d+)t$");
      if (!count.Success)
         return VI_ERROR_INV_FMT;
      Session session;
      string reply;
      int status=Read(vi,out session,out reply);
      if (status!=VI_SUCCESS)
         return status;
      int end=session.termCharEnabled ? reply.IndexOf((char)session.termChar) : -1;
      if (end>=0)
         reply=reply.Substring(0,end+1);
      arg.Length=0;
      arg.Append(reply.Substring(0,Math.Min(reply.Length,int.Parse(count.Groups[1].Value))));
      return VI_SUCCESS;
   }

   /// <summary>
   /// Takes the instrument's next reply; with none waiting the read times out.
   /// </summary>
   private static int Read(int vi, out Session session, out string reply)
   {
      reply=null;
      if (!sessions.TryGetValue(vi,out session))
         return VI_ERROR_INV_OBJECT;
      if (session.instrument.Output.Count==0)
         return VI_ERROR_TMO;
      reply=session.instrument.Output.Dequeue();
      return VI_SUCCESS;
   }

   /// <summary>
   /// Takes the next reply and the number at its start; the rest of the reply is dropped.
   /// </summary>
   private static int ReadNumber(int vi, string pattern, out string number)
   {
      Session session;
      string reply;
      number=null;
      int status=Read(vi,out session,out reply);
      if (status!=VI_SUCCESS)
         return status;
      Match match=Regex.Match(reply,@"^\s*"+pattern);
      if (!match.Success)
         return VI_ERROR_INV_FMT;
      number=match.Value.Trim();
      return VI_SUCCESS;
   }
}
