using System;
using System.IO;
using System.Threading;
using System.Security.Principal;
using System.Windows.Forms;
using CalnoTro;
static class Program {
 [STAThread]
 static int Main(string[] args){try{
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  if(args.Length>0)return 2;
  // The Global namespace plus the user's SID allows one copy per user across all Windows sessions.
  // Mono has no SID for the user and throws NotImplementedException; its user name keys the mutex.
  string user;try{user=WindowsIdentity.GetCurrent().User.Value;}catch(NotImplementedException){user=Environment.UserName;}
  string name=@"Global\Elrador-"+user;
  // An abandoned mutex means an earlier copy exited while holding it, so this copy takes
  // ownership.
  using(Mutex single=new Mutex(false,name)){bool owned=false;try{try{owned=single.WaitOne(0);}
   catch(AbandonedMutexException){owned=true;}if(!owned){MessageBox.Show("معيار مفتوح بالفعل في جلسة ويندوز الحالية.","معيار");return 0;}
   Application.Run(new GradeForm());return 0;}finally{if(owned)single.ReleaseMutex();}}
 }catch(Exception ex){
  if(args.Length>0){File.WriteAllText(Path.Combine(Store.Root,"error.log"),ex.ToString());return 1;}
  MessageBox.Show(ex.Message,"معيار — خطأ",MessageBoxButtons.OK,MessageBoxIcon.Error);
  return 1;}}}
