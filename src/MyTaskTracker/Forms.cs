/*
 * Modal dialogs on a shared base: one edits a named value with a hide flag, one names a group, one
 * confirms deletion, and one lists archived tasks. The input dialogs check the name on OK, copy
 * the results into public R fields and set DialogResult.OK, so callers should read those fields
 * only after an OK result. The archive window rebuilds its whole list from AppData after each
 * restore or delete, saves through Store, then calls the change callback so its owner can refresh.
 * Restore first asks the canEdit check, and delete first asks ConfirmDialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MyTaskTracker {
// ─── диалоги учётных данных и групп ──────────────────────────
public class CredDialog : BaseDialog {
  TextBox tbName,tbValue;CheckBox chk;
  /// <summary>
  /// These stay null and false unless the OK handler accepted the input.
  /// </summary>
  public string RName,RValue;public bool RSecret;
  public CredDialog(CredItem it,string groupTitle):base((it==null?"Новое поле — ":"Изменить — ")+groupTitle,UI.S(360),UI.S(210)){
    int x=UI.S(14),w=ClientSize.Width-2*x,y=UI.S(46);Controls.Add(Cap("Название",x,y,w));y+=UI.S(18);
    tbName=MakeBox(x,y,w,UI.S(24),false);Controls.Add(tbName);y+=UI.S(34);
    Controls.Add(Cap("Значение",x,y,w));y+=UI.S(18);
    tbValue=MakeBox(x,y,w,UI.S(24),false);tbValue.Font=Theme.Mono(10f);Controls.Add(tbValue);y+=UI.S(32);
    chk=new FlatCheck();chk.Text="Скрывать значение (пароль)";chk.Font=Theme.F(9f);chk.ForeColor=Theme.Muted;
    chk.BackColor=Theme.Bg;chk.FlatStyle=FlatStyle.Flat;chk.SetBounds(x,y,w,UI.S(22));Controls.Add(chk);
    // When editing, the stored values are loaded as they are. For a new item, the hide box follows
    // LooksSecret on each name edit until the user clicks the box; after that the manual choice is
    // kept.
    if(it!=null){tbName.Text=it.Name;tbValue.Text=it.Value;chk.Checked=it.Secret;}
    else{bool touched=false;chk.Click+=(a,b)=>touched=true;tbName.TextChanged+=(a,b)=>{if(!touched)chk.Checked=CredItem.LooksSecret(tbName.Text);};}
    int by=ClientSize.Height-UI.S(44);
    AddOkCancel(by,delegate{
      // A blank or whitespace-only name keeps the dialog open. The value is not trimmed and may be
      // empty.
      if(tbName.Text.Trim().Length==0){tbName.Focus();return;}
      RName=tbName.Text.Trim();RValue=tbValue.Text;RSecret=chk.Checked;DialogResult=DialogResult.OK;Close();});
    Shown+=delegate{tbName.Focus();};
  }
}

// ─── диалог группы (создать / переименовать) ─────────────────
public class GroupDialog : BaseDialog {
  TextBox tbName;
  public string RName;
  public GroupDialog(string current):base(current==null?"Новая группа":"Переименовать группу",UI.S(340),UI.S(160)){
    int x=UI.S(14),w=ClientSize.Width-2*x,y=UI.S(48);
    Controls.Add(Cap("Название группы",x,y,w));y+=UI.S(18);
    tbName=MakeBox(x,y,w,UI.S(24),false);if(current!=null)tbName.Text=current;Controls.Add(tbName);
    int by=ClientSize.Height-UI.S(44);
    AddOkCancel(by,delegate{
      if(tbName.Text.Trim().Length==0){tbName.Focus();return;}
      RName=tbName.Text.Trim();DialogResult=DialogResult.OK;Close();});
    // Selecting all lets typing replace the current name when renaming.
    Shown+=delegate{tbName.Focus();tbName.SelectAll();};
  }}

// ─── архив ────────────────────────────────────────────────────
public class ArchiveForm : BaseDialog {
  AppData data;Action onChange;Func<IWin32Window,bool> canEdit;Panel list;Label empty;
  public ArchiveForm(AppData d,Action changed,Func<IWin32Window,bool> canEditCheck):base("Архив задач",UI.S(430),UI.S(520)){
    data=d;onChange=changed;canEdit=canEditCheck;list=new Panel();list.BackColor=Theme.Bg;list.AutoScroll=true;
    list.SetBounds(UI.S(8),UI.S(40),ClientSize.Width-UI.S(16),ClientSize.Height-UI.S(48));Controls.Add(list);
    empty=UI.Lbl("Архив пуст. Задачи попадают сюда по кнопке «В архив».",Theme.F(9f),Theme.Muted,Theme.Bg,UI.S(10),UI.S(10),list.Width-UI.S(20),UI.S(40));
    empty.TextAlign=ContentAlignment.TopLeft;Build();}
  void Build(){
    // The children are copied before clearing, and every child except the reused empty label is
    // disposed. Disposing a row also disposes its tooltip through the Disposed handler.
    var kids=new Control[list.Controls.Count];list.Controls.CopyTo(kids,0);
    list.Controls.Clear();foreach(var k in kids){if(k!=empty)k.Dispose();}
    // top is the y position of the next control, and total counts archived tasks across all
    // groups.
    int cw=list.Width-UI.S(24);int top=0;int total=0;
    foreach(TaskGroup g in data.Groups){
      // Groups with no archived tasks get no header at all.
      var arch=g.Tasks.Where(t=>t.Archived).ToList();if(arch.Count==0)continue;total+=arch.Count;
      Panel gh=new Panel();gh.BackColor=Theme.Head;gh.SetBounds(0,top,cw,UI.S(28));
      Label gl=UI.Lbl(g.Name,Theme.FB(9.5f),Theme.Text,Theme.Head,UI.S(10),0,cw-UI.S(60),UI.S(28));gl.AutoEllipsis=true;gh.Controls.Add(gl);
      Label gn=UI.Lbl(arch.Count.ToString(),Theme.F(8f),Theme.Muted,Theme.Head,cw-UI.S(46),0,UI.S(36),UI.S(28));gn.TextAlign=ContentAlignment.MiddleRight;gh.Controls.Add(gn);
      list.Controls.Add(gh);top+=UI.S(28)+UI.S(5);
      foreach(TaskItem t in arch){
        TaskItem cur=t;TaskGroup g2=g;Panel row=new Panel();row.BackColor=Theme.Card;row.SetBounds(UI.S(10),top,cw-UI.S(10),UI.S(44));
        Label tl=UI.Lbl(cur.Title,Theme.F(9.5f),Theme.Text,Theme.Card,UI.S(10),UI.S(3),row.Width-UI.S(74),UI.S(20));tl.AutoEllipsis=true;row.Controls.Add(tl);
        // Status "done" and "work" get their own text, and any other value, including null, shows
        // as new.
        string meta=(cur.Status=="done"?"выполнена":(cur.Status=="work"?"в работе":"новая"));
        // ArchivedAt is parsed with the invariant culture in the form year-month-day hour:minute
        // and shown day-first. Text that does not parse is shown unchanged, and empty text adds
        // nothing.
        DateTime da;if(!string.IsNullOrEmpty(cur.ArchivedAt)&&DateTime.TryParseExact(cur.ArchivedAt,"yyyy-MM-dd HH:mm",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out da))meta+="  ·  в архиве с "+da.ToString("dd.MM.yyyy HH:mm");
        else if(!string.IsNullOrEmpty(cur.ArchivedAt))meta+="  ·  в архиве с "+cur.ArchivedAt;
        Label ml=UI.Lbl(meta,Theme.F(7.5f),Theme.Muted,Theme.Card,UI.S(10),UI.S(23),row.Width-UI.S(74),UI.S(16));ml.AutoEllipsis=true;row.Controls.Add(ml);
        Button restore=UI.RoundBtn(Icons.Restore,Theme.Ico(8f),Theme.Accent,Theme.Inset,row.Width-UI.S(62),UI.S(10),UI.S(24));
        // Restore only clears the flag, so the task returns to its own group. The data is saved
        // before the rebuild, which disposes this row.
        restore.Click+=delegate{if(canEdit!=null&&!canEdit(this))return;cur.Archived=false;Store.Save(data);Build();if(onChange!=null)onChange();};
        ToolTip tr=new ToolTip();row.Disposed+=delegate{tr.Dispose();};tr.SetToolTip(restore,"Вернуть в активные («"+g2.Name+"»)");row.Controls.Add(restore);
        Button del=UI.RoundBtn(Icons.Del,Theme.Ico(8f),Theme.Muted,Theme.Inset,row.Width-UI.S(32),UI.S(10),UI.S(24));
        del.FlatAppearance.MouseOverBackColor=Theme.Red;
        del.Click+=delegate{
          using(ConfirmDialog dlg=new ConfirmDialog("Удалить задачу «"+cur.Title+"» окончательно?")){
            // Removal from the group's task list happens only on OK and cannot be undone from this
            // window.
            if(dlg.ShowDialog(this)==DialogResult.OK){g2.Tasks.Remove(cur);Store.Save(data);Build();if(onChange!=null)onChange();}}
          };
        tr.SetToolTip(del,"Удалить окончательно");row.Controls.Add(del);
        // Row spacing, in unscaled units: a header takes 28 plus a 5 gap, each row takes 44 plus a
        // 6 gap, and each group adds 8 more. For one group with two tasks, the rows start at 33
        // and 83, and the next group starts at 141.
        list.Controls.Add(row);top+=UI.S(44)+UI.S(6);
      }
      top+=UI.S(8);
    }
    // The empty label is shown only when no group has an archived task. Otherwise it is hidden if
    // it is still in the list.
    if(total==0){if(!list.Controls.Contains(empty))list.Controls.Add(empty);empty.Visible=true;}else if(list.Controls.Contains(empty))empty.Visible=false;
  }}

// ─── подтверждение удаления ───────────────────────────────────
public class ConfirmDialog : BaseDialog {
  public ConfirmDialog(string text):base("Подтверждение",UI.S(320),UI.S(150)){
    int x=UI.S(14);Label l=UI.Lbl(text,Theme.F(9.5f),Theme.Text,Theme.Bg,x,UI.S(48),ClientSize.Width-2*x,UI.S(46));
    l.TextAlign=ContentAlignment.TopLeft;Controls.Add(l);
    int by=ClientSize.Height-UI.S(44);
    Button cancel=UI.Btn("Отмена",Theme.F(9f),Theme.Muted,Theme.Head,ClientSize.Width-UI.S(190),by,UI.S(85),UI.S(30));
    cancel.Click+=delegate{DialogResult=DialogResult.Cancel;Close();};Controls.Add(cancel);
    Button ok=UI.Btn("Удалить",Theme.FB(9f),Color.White,Theme.Red,ClientSize.Width-UI.S(98),by,UI.S(85),UI.S(30));
    ok.Click+=delegate{DialogResult=DialogResult.OK;Close();};Controls.Add(ok);
    // Enter confirms the deletion and Escape cancels it.
    AcceptButton=ok;CancelButton=cancel;
  }}
}
