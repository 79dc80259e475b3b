/*
 * A Windows Forms front end drives one instrument over VISA to take readings and show their
 * statistics. Pressing Select Address runs OpenPort, which opens a session from the typed address
 * and keeps it only if the instrument's identity reply matches. Get Readings runs RunProg, which
 * connects if needed, then calls Setup to configure the instrument and ReturnReadings to trigger
 * and fetch the count, standard deviation, mean, maximum and minimum. The session handles, last
 * status and connected flag live in static fields of Globls, shared by every method. Every error
 * path shows a message and calls End_Prog, which ends the process.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;

 namespace VISAExample
{
/// <summary>
/// 3458A VISA Example Program
/// </summary>
public class VisaExample : System.Windows.Forms.Form
{
   private System.Windows.Forms.Button GetReadings;
   private System.Windows.Forms.Button EndProg;
   private System.Windows.Forms.TextBox addrType;
    private System.Windows.Forms.Button SelectAddress;
     private System.Windows.Forms.Label label1;

  /// <summary>
  /// Process-wide VISA state: the resource manager handle, the instrument session handle, the most
  /// recent status code, and whether both handles are open.
  /// </summary>
  public class Globls
   {
    public static int errorStatus;
    public static int videfaultRM=0;
    public static int vi=0;
    public static bool connected=false;
   }

      private System.ComponentModel.Container components = null;
      private System.Windows.Forms.GroupBox groupBox1;
      private System.Windows.Forms.RadioButton RealTime;
      private System.Windows.Forms.RadioButton Post;
      private System.Windows.Forms.Label label2;
      private System.Windows.Forms.TextBox Nsamp;
      private System.Windows.Forms.TextBox Sdev;
      private System.Windows.Forms.Label label3;
      private System.Windows.Forms.TextBox Mean;
      private System.Windows.Forms.Label label4;
      private System.Windows.Forms.TextBox Upper;
      private System.Windows.Forms.Label label5;
      private System.Windows.Forms.TextBox Lower;
      private System.Windows.Forms.Label label6;

   public VisaExample()
   {
	  InitializeComponent();
   }

   /// <summary>
   /// Clean up any resources being used.
   /// </summary>
   protected override void Dispose( bool disposing )
   {
      if(disposing && components != null)
      {
         components.Dispose();
      }
      base.Dispose(disposing);
   }

   #region Windows Form Designer generated code
   /// <summary>
   /// Required method for Designer support - do not modify
   /// the contents of this method with the code editor.
   /// </summary>
   private void InitializeComponent()
   {
		this.GetReadings = new System.Windows.Forms.Button();
		this.EndProg = new System.Windows.Forms.Button();
		this.addrType = new System.Windows.Forms.TextBox();
		this.SelectAddress = new System.Windows.Forms.Button();
		this.label1 = new System.Windows.Forms.Label();
		this.groupBox1 = new System.Windows.Forms.GroupBox();
		this.Post = new System.Windows.Forms.RadioButton();
		this.RealTime = new System.Windows.Forms.RadioButton();
		this.label2 = new System.Windows.Forms.Label();
		this.Nsamp = new System.Windows.Forms.TextBox();
		this.Sdev = new System.Windows.Forms.TextBox();
		this.label3 = new System.Windows.Forms.Label();
		this.Mean = new System.Windows.Forms.TextBox();
		this.label4 = new System.Windows.Forms.Label();
		this.Upper = new System.Windows.Forms.TextBox();
		this.label5 = new System.Windows.Forms.Label();
		this.Lower = new System.Windows.Forms.TextBox();
		this.label6 = new System.Windows.Forms.Label();
		this.groupBox1.SuspendLayout();
		this.SuspendLayout();
		// 
		// GetReadings
		// 
		this.GetReadings.Location = new System.Drawing.Point(90, 280);
		this.GetReadings.Name = "GetReadings";
		this.GetReadings.Size = new System.Drawing.Size(92, 24);
		this.GetReadings.TabIndex = 0;
		this.GetReadings.Text = "Get Readings";
		this.GetReadings.Click += new System.EventHandler(this.GetReadings_Click);
		// 
		// EndProg
		// 
		this.EndProg.Location = new System.Drawing.Point(90, 312);
		this.EndProg.Name = "EndProg";
		this.EndProg.Size = new System.Drawing.Size(92, 24);
		this.EndProg.TabIndex = 1;
		this.EndProg.Text = "Exit";
		this.EndProg.Click += new System.EventHandler(this.EndProg_Click);
		// 
		// addrType
		// 
		this.addrType.Location = new System.Drawing.Point(52, 40);
		this.addrType.Name = "addrType";
		this.addrType.Size = new System.Drawing.Size(64, 20);
		this.addrType.TabIndex = 3;
		this.addrType.Text = "GPIB0::22";
		this.addrType.TextChanged += new System.EventHandler(this.addrType_TextChanged);
		// 
		// SelectAddress
		// 
		this.SelectAddress.Location = new System.Drawing.Point(128, 40);
		this.SelectAddress.Name = "SelectAddress";
		this.SelectAddress.Size = new System.Drawing.Size(92, 24);
		this.SelectAddress.TabIndex = 4;
		this.SelectAddress.Text = "Select Address";
		this.SelectAddress.Click += new System.EventHandler(this.SelectAddress_Click);
		// 
		// label1
		// 
		this.label1.Location = new System.Drawing.Point(8, 0);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(256, 24);
		this.label1.TabIndex = 5;
		this.label1.Text = "Enter the GPIB address (e.g., GPIB0:22), click on \'Select Address\', and then cli" +
	"ck on \'Get Readings\'.";
		// 
		// groupBox1
		// 
		this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																				this.Post,
																				this.RealTime});
		this.groupBox1.Location = new System.Drawing.Point(56, 80);
		this.groupBox1.Name = "groupBox1";
		this.groupBox1.Size = new System.Drawing.Size(160, 64);
		this.groupBox1.TabIndex = 6;
		this.groupBox1.TabStop = false;
		this.groupBox1.Text = "Select Processing";
		// 
		// Post
		// 
		this.Post.Location = new System.Drawing.Point(16, 40);
		this.Post.Name = "Post";
		this.Post.Size = new System.Drawing.Size(136, 16);
		this.Post.TabIndex = 1;
		this.Post.Text = "Post Processing";
		// 
		// RealTime
		// 
		this.RealTime.Checked = true;
		this.RealTime.Location = new System.Drawing.Point(16, 16);
		this.RealTime.Name = "RealTime";
		this.RealTime.Size = new System.Drawing.Size(136, 16);
		this.RealTime.TabIndex = 0;
		this.RealTime.TabStop = true;
		this.RealTime.Text = "Real Time Processing";
		// 
		// label2
		// 
		this.label2.Location = new System.Drawing.Point(41, 152);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(112, 16);
		this.label2.TabIndex = 7;
		this.label2.Text = "Number of Samples:";
		this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
		// 
		// Nsamp
		// 
		this.Nsamp.Location = new System.Drawing.Point(148, 152);
		this.Nsamp.Name = "Nsamp";
		this.Nsamp.Size = new System.Drawing.Size(40, 20);
		this.Nsamp.TabIndex = 8;
		this.Nsamp.TabStop = false;
		this.Nsamp.Text = "";
		// 
		// Sdev
		// 
		this.Sdev.Location = new System.Drawing.Point(148, 176);
		this.Sdev.Name = "Sdev";
		this.Sdev.Size = new System.Drawing.Size(88, 20);
		this.Sdev.TabIndex = 10;
		this.Sdev.TabStop = false;
		this.Sdev.Text = "";
		this.Sdev.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
		// 
		// label3
		// 
		this.label3.Location = new System.Drawing.Point(36, 176);
		this.label3.Name = "label3";
		this.label3.Size = new System.Drawing.Size(112, 16);
		this.label3.TabIndex = 9;
		this.label3.Text = "Standard Deviation:";
		this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
		// 
		// Mean
		// 
		this.Mean.Location = new System.Drawing.Point(148, 200);
		this.Mean.Name = "Mean";
		this.Mean.Size = new System.Drawing.Size(88, 20);
		this.Mean.TabIndex = 12;
		this.Mean.TabStop = false;
		this.Mean.Text = "";
		this.Mean.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
		// 
		// label4
		// 
		this.label4.Location = new System.Drawing.Point(36, 200);
		this.label4.Name = "label4";
		this.label4.Size = new System.Drawing.Size(112, 16);
		this.label4.TabIndex = 11;
		this.label4.Text = "Mean (average):";
		this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
		// 
		// Upper
		// 
		this.Upper.Location = new System.Drawing.Point(148, 224);
		this.Upper.Name = "Upper";
		this.Upper.Size = new System.Drawing.Size(88, 20);
		this.Upper.TabIndex = 14;
		this.Upper.TabStop = false;
		this.Upper.Text = "";
		this.Upper.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
		// 
		// label5
		// 
		this.label5.Location = new System.Drawing.Point(28, 224);
		this.label5.Name = "label5";
		this.label5.Size = new System.Drawing.Size(128, 16);
		this.label5.TabIndex = 13;
		this.label5.Text = "Upper (maximum value):";
		this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
		// 
		// Lower
		// 
		this.Lower.Location = new System.Drawing.Point(148, 248);
		this.Lower.Name = "Lower";
		this.Lower.Size = new System.Drawing.Size(88, 20);
		this.Lower.TabIndex = 16;
		this.Lower.TabStop = false;
		this.Lower.Text = "";
		this.Lower.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
		// 
		// label6
		// 
		this.label6.Location = new System.Drawing.Point(28, 248);
		this.label6.Name = "label6";
		this.label6.Size = new System.Drawing.Size(128, 16);
		this.label6.TabIndex = 15;
		this.label6.Text = "Lower (minimum value):";
		this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
		// 
		// VisaExample
		// 
		this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
		this.ClientSize = new System.Drawing.Size(264, 349);
		this.Controls.AddRange(new System.Windows.Forms.Control[] {
																	  this.Lower,
																	  this.label6,
																	  this.Upper,
																	  this.label5,
																	  this.Mean,
																	  this.label4,
																	  this.Sdev,
																	  this.label3,
																	  this.Nsamp,
																	  this.label2,
																	  this.groupBox1,
																	  this.label1,
																	  this.SelectAddress,
																	  this.addrType,
																	  this.EndProg,
																	  this.GetReadings});
		this.Name = "VisaExample";
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		this.Text = "VisaExample";
		this.groupBox1.ResumeLayout(false);
		this.ResumeLayout(false);

	}
	#endregion

	/// <summary>
	/// The main entry point for the application.
	/// </summary>
	[STAThread]
	static void Main() 
	{
		Application.Run(new VisaExample());
	}

    public void RunProg()
    {
         // Connects only when no session is open yet, and returns without measuring if OpenPort
         // fails.
         if (!Globls.connected)
            if(!OpenPort())return;
         // The button stays disabled until both steps finish, so a second click cannot start an
         // overlapping run.
         GetReadings.Enabled=false;
		 Nsamp.Text="";
	     Nsamp.Refresh();
		Sdev.Text="";
	    Sdev.Refresh();
		Mean.Text="";
	    Mean.Refresh();
		Upper.Text="";
	    Upper.Refresh();
		Lower.Text="";
	    Lower.Refresh();
          // Setup must come first, because it sets the reading count, formats and trigger hold
          // that ReturnReadings relies on.
          Setup();
          ReturnReadings();
          GetReadings.Enabled=true;
          EndProg.Focus();
    }

    public void Setup()
    {
      try
   	 {    
          // The commands go out as one semicolon-separated line through SendCmd.
          string msg="PRESET NORM;";
          msg+="NRDGS 100,AUTO;";
          msg+="TARM AUTO;";
          msg+="TRIG HOLD;";
          msg+="MEM FIFO;";
          msg+="MFORMAT DINT;";
          msg+="OFORMAT ASCII;";
          msg+="APER 1E-4";

          // In real-time mode the statistics are computed during the run; otherwise ReturnReadings
          // requests them after the readings with MMATH STAT.
          if (RealTime.Checked)
             msg+=";MATH STAT";
         
          SendCmd(msg);
          Check_Error("Setup");
      }
      catch(Exception exp)
       {
          MessageBox.Show(exp.Message+"\nin function: Setup","VISAExample");
		  End_Prog();
       }
    }
    public void ReturnReadings()
    {
      try
	 {   
        // Raises the VISA timeout from the 2000 ms set in OpenPort to 8000 ms for the trigger and
        // the reads that follow.
        Globls.errorStatus=visa32.viSetAttribute(Globls.vi,visa32.VI_ATTR_TMO_VALUE,8000);
		SendCmd("TRIG SGL");

       if (Post.Checked)
              SendCmd("MMATH STAT");

		// Each query is followed at once by a read, so every value comes from the reply to the
		// query just before it; reordering the pairs would mismatch the fields.
		Globls.errorStatus=visa32.viPrintf(Globls.vi,"RMATH NSAMP\n");
		int number;
		Globls.errorStatus=visa32.viScanf(Globls.vi,"%d",out number);
        Nsamp.Text=number.ToString();

		Globls.errorStatus=visa32.viPrintf(Globls.vi,"RMATH SDEV\n");
		double value;
		Globls.errorStatus=visa32.viScanf(Globls.vi,"%lf",out value);
        Sdev.Text=value.ToString();

		Globls.errorStatus=visa32.viPrintf(Globls.vi,"RMATH MEAN\n");
		Globls.errorStatus=visa32.viScanf(Globls.vi,"%lf",out value);
        Mean.Text=value.ToString();

		Globls.errorStatus=visa32.viPrintf(Globls.vi,"RMATH UPPER\n");
		Globls.errorStatus=visa32.viScanf(Globls.vi,"%lf",out value);
        Upper.Text=value.ToString();

		Globls.errorStatus=visa32.viPrintf(Globls.vi,"RMATH LOWER\n");
		Globls.errorStatus=visa32.viScanf(Globls.vi,"%lf",out value);
        Lower.Text=value.ToString();

        Check_Error("ReturnReadings");
      }
      catch(Exception exp)
       {
          MessageBox.Show(exp.Message+"\nin function: ReturnReadings","VISAExample");
		  End_Prog();
       }
    }

    public bool OpenPort()
    {
     try
	 {
       string addr=addrType.Text.ToUpper();
       // Any address shorter than five characters is rejected before VISA is called; the box is
       // reset to the default and any open session is closed.
       if (addr.Length<5)
       {
         MessageBox.Show("Incorrect address; check address","VISAExample");
         addrType.Text="GPIB0::22";
         addrType.Refresh();
         if (Globls.connected)
         {
           Globls.errorStatus=visa32.viClose(Globls.vi);
           Globls.errorStatus=visa32.viClose(Globls.videfaultRM);
         }
         Globls.connected=false;
         return false;
       }

      // If opened, close and then reopen
       if (Globls.connected)
       {
         Globls.errorStatus=visa32.viClose(Globls.vi);
         Globls.errorStatus=visa32.viClose(Globls.videfaultRM);
       }

      Globls.errorStatus= visa32.viOpenDefaultRM(out Globls.videfaultRM);
	 // The resource name is the upper-cased address plus "::INSTR"; for example "gpib0::22"
	 // becomes "GPIB0::22::INSTR".
	 Globls.errorStatus= visa32.viOpen(Globls.videfaultRM,addrType.Text.ToUpper()+"::INSTR",0,0,out Globls.vi);
	 // A negative status means the open failed; only the resource manager is closed here, because
	 // no instrument session was opened.
	 if (Globls.errorStatus < 0)
       {
         Globls.errorStatus=visa32.viClose(Globls.videfaultRM);
         MessageBox.Show("Unable to Open port; check address","VISAExample");
         addrType.Text="GPIB0::22";
         addrType.Refresh();
         Globls.connected=false;
         return false;
       } 
		
		// Reads end at character code 13, and the timeout is 2000 ms for the identity query.
		Globls.errorStatus= visa32.viSetAttribute(Globls.vi,visa32.VI_ATTR_TERMCHAR, 13);
		Globls.errorStatus= visa32.viSetAttribute(Globls.vi,visa32.VI_ATTR_TERMCHAR_EN, 1);
		Globls.errorStatus= visa32.viSetAttribute(Globls.vi,visa32.VI_ATTR_TMO_VALUE,2000);
		SendCmd("ID?");
        string msg=GetData();
		// If the reply lacks the expected model string, both handles are closed and the connection
		// is refused.
		if (msg.IndexOf("3458A")<0)
		{
         Globls.errorStatus=visa32.viClose(Globls.vi);
         Globls.errorStatus=visa32.viClose(Globls.videfaultRM);
        MessageBox.Show("Incorrect instrument addressed; use the correct address.","VISAExample");
         addrType.Text="GPIB0::22";
         addrType.Refresh();
         Globls.connected=false;
         return false;
		}
        // The flag is set only after the identity check passes, so End_Prog and OpenPort close
        // handles only when both exist.
        Globls.connected=true;
	   return true;
	 }
	 catch(Exception exp)
	 {
          MessageBox.Show(exp.Message+"\nin function: OpenPort","VISAExample");
		  End_Prog();
		  return false;
	 }
    }	
    public void SendCmd(string Cmds)
    {
     try
	 {
        // Appends a newline to end the command; a negative status ends the program.
        Globls.errorStatus=visa32.viPrintf(Globls.vi,Cmds+"\n");
        if (Globls.errorStatus<0)
         {
           MessageBox.Show("I/O Error!","VISAExample");
		   End_Prog();
         }
	 }
	 catch(Exception exp)
	 {
          MessageBox.Show(exp.Message+"\nin function: SendCmd","VISAExample");
		  End_Prog();
	 }
    }

    public string GetData()
    {
     StringBuilder resp=new StringBuilder(2048);
     try
	  {
        // Reads up to 2048 characters into the preallocated buffer with the VISA %t format.
        Globls.errorStatus=visa32.viScanf(Globls.vi,"%2048t",resp);
        if (Globls.errorStatus<0)
         {
           MessageBox.Show("I/O Error!","VISAExample");
		   End_Prog();
           return null;
         }
        string msg=resp.ToString();
        // Drops the final character of the reply, the terminator read with it.
        return(msg.Remove(msg.Length-1,1));
	 }
        catch(Exception exp)
	 {
		  MessageBox.Show(exp.Message+"\nin function: GetData","VISAExample");
		  End_Prog();
          return null;
      }
    }
    public void Check_Error(string msg)
    {
      try
	 {
		SendCmd("ERRSTR?");
		string text=GetData();
        // The error number is the text before the first comma; for a reply "12,text" the comma is
        // at index 2, Remove deletes 5 characters from there, and "12" parses to 12.
        int error=Convert.ToInt16(text.Remove(text.IndexOf(","),text.Length-text.IndexOf(",")));
		if (error!=0)
		{
		// Each nonzero error is shown and the queue queried again until it reports 0; after any
		// error the program ends.
		while (error!=0)
		{
	        MessageBox.Show(text,"VISAExample");
			SendCmd("ERRSTR?");
			text=GetData();
			error=Convert.ToInt16(text.Remove(text.IndexOf(","),text.Length-text.IndexOf(",")));
		}
	     End_Prog();
		}
      }
      catch(Exception exp)
       {
          MessageBox.Show(exp.Message+"\nin function: CheckError","VISAExample");
		  End_Prog();
       }
    }

    public void End_Prog()
    {
      if (Globls.connected)
      {
	    Globls.errorStatus=visa32.viClose(Globls.vi);
        Globls.errorStatus=visa32.viClose(Globls.videfaultRM);
      }
		// Exits the whole process with code 0 after releasing any open VISA handles.
		Environment.Exit(0);
    }

  private void GetReadings_Click(object sender, System.EventArgs e)
   {
    RunProg();
   }

  private void SelectAddress_Click(object sender, System.EventArgs e)
  {
   OpenPort();
  }

  private void EndProg_Click(object sender, System.EventArgs e)
  {
    End_Prog();
  }

    private void addrType_TextChanged(object sender, System.EventArgs e)
    {
    
    }
}
}
