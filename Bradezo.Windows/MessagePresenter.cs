/*
 * Renders a ChatMessage as a visual tree that is rebuilt from scratch whenever Message or ReadOnly
 * changes. When Message changes, Changed records the text selection before Render discards the old
 * RichTextBox, then reapplies it to the new one. Render stacks the formatted text, images,
 * question controls and a copy button in a card, and wraps tool messages in a collapsed expander.
 * Question controls bind to a per-question state object that is fetched from the host MainWindow
 * once the panel loads, and answers are submitted through that window.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Bradezo.Core;
namespace Bradezo.Windows;
public sealed class MessagePresenter:ContentControl{
 public static readonly DependencyProperty MessageProperty=DependencyProperty.Register(nameof(Message),typeof(ChatMessage),typeof(MessagePresenter),new PropertyMetadata(null,Changed));
 /// <summary>
 /// A ReadOnly change re-renders without the selection capture that Changed performs, so any
 /// selection is lost.
 /// </summary>
 public static readonly DependencyProperty ReadOnlyProperty=DependencyProperty.Register(nameof(ReadOnly),typeof(bool),typeof(MessagePresenter),new PropertyMetadata(false,(target,_)=>((MessagePresenter)target).Render()));
 RichTextBox? textView;
 public ChatMessage? Message{get=>(ChatMessage?)GetValue(MessageProperty);set=>SetValue(MessageProperty,value);}
 public bool ReadOnly{get=>(bool)GetValue(ReadOnlyProperty);set=>SetValue(ReadOnlyProperty,value);}
 static void Changed(DependencyObject target,DependencyPropertyChangedEventArgs e){
  var presenter=(MessagePresenter)target;var oldMessage=e.OldValue as ChatMessage;var newMessage=e.NewValue as ChatMessage;
  int start=0;int end=0;string oldSelection="";string oldPrefix="";bool focused=false;
  // The selection is kept only when the new message has the same Id and something is selected. It
  // is stored as symbol offsets from ContentStart, along with the selected text and the text up to
  // its end, so the restore step can check it.
  if(oldMessage?.Id==newMessage?.Id&&presenter.textView is{} old&&!old.Selection.IsEmpty){start=old.Document.ContentStart.GetOffsetToPosition(old.Selection.Start);end=old.Document.ContentStart.GetOffsetToPosition(old.Selection.End);oldSelection=old.Selection.Text;oldPrefix=new TextRange(old.Document.ContentStart,old.Selection.End).Text;focused=old.IsKeyboardFocusWithin;}
  presenter.Render();
  // Offsets are reused only if the rebuilt document still holds the same selected text and the
  // same text before it. For example, offsets 5 to 8 selecting "cat" are dropped if the earlier
  // text grew by one character.
  if(oldSelection.Length>0&&presenter.textView is{} current&&current.Document.ContentStart.GetPositionAtOffset(start)is{} startPosition&&current.Document.ContentStart.GetPositionAtOffset(end)is{} endPosition&&new TextRange(startPosition,endPosition).Text==oldSelection&&new TextRange(current.Document.ContentStart,endPosition).Text==oldPrefix){
   current.Selection.Select(startPosition,endPosition);
   // Focus is deferred to Loaded priority because the new RichTextBox has only just been placed in
   // Content. The visibility check skips it if the view has since been hidden.
   if(focused)current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,()=>{if(current.IsVisible)current.Focus();});
  }
 }
 void Render(){
  // Content and textView are cleared first, so a null message leaves the control empty and no
  // stale view is captured later.
  Content=null;textView=null;var message=Message;if(message is null)return;
  var panel=new StackPanel();
  var doc=NativeMarkdown.Render(message.Text,message.IsUser);
  var view=new RichTextBox{Document=doc,IsReadOnly=true,IsDocumentEnabled=true,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Background=Brushes.Transparent,BorderThickness=new(0),Padding=new(0),IsUndoEnabled=false};
  textView=view;panel.Children.Add(view);
  foreach(var path in message.ImageSources){var image=NativeMarkdown.ImageSource(path);if(image is not null)panel.Children.Add(NativeMarkdown.ImageView(image,"聊天图片"));else panel.Children.Add(new TextBlock{Text="图片无法解码",Foreground=Brushes.Gray});}
  // In read-only mode no question controls are built.
  foreach(var question in ReadOnly?System.Array.Empty<ChatQuestion>():message.Questions){
   var questionPanel=new StackPanel{Margin=new(0,12,0,0)};
   questionPanel.Children.Add(new TextBlock{Text=question.Title,FontWeight=System.Windows.FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});
   // state and owner are captured per question and stay null until the Loaded handler sets them,
   // so clicks before then submit nothing.
   QuestionAnswerState? state=null;
   MainWindow? owner=null;
   async Task SubmitAsync(string answer){if(owner is not null&&state is not null)await owner.SubmitQuestionAsync(message,question,state,answer);}
   foreach(var option in question.Options){
    var button=new Button{Content=new TextBlock{Text=option,TextWrapping=TextWrapping.Wrap},HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new(0,5,0,0)};
    // Enabled state comes from the DataContext, which is set only on Loaded.
    button.SetBinding(IsEnabledProperty,new System.Windows.Data.Binding("CanAnswer"));
    button.Click+=async(_,_)=>await SubmitAsync(option);
    questionPanel.Children.Add(button);
   }
   var answerBox=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=60,MaxHeight=150,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new(0,8,0,0),ToolTip="填写其他回答，Enter 换行"};
   System.Windows.Automation.AutomationProperties.SetName(answerBox,question.Title+" · 自由填写回答");answerBox.SetBinding(TextBox.TextProperty,new System.Windows.Data.Binding("Text"){Mode=System.Windows.Data.BindingMode.TwoWay,UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged});answerBox.SetBinding(IsEnabledProperty,new System.Windows.Data.Binding("CanAnswer"));questionPanel.Children.Add(answerBox);
   var submit=new Button{Content="发送回答",HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new(0,6,0,0)};
   submit.SetBinding(IsEnabledProperty,new System.Windows.Data.Binding("CanSubmit"));
   submit.Click+=async(_,_)=>await SubmitAsync(answerBox.Text);
   questionPanel.Children.Add(submit);
   var status=new TextBlock{Foreground=Brushes.Gray,Margin=new(0,5,0,0)};status.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding("Status"));questionPanel.Children.Add(status);
   // Loaded can fire more than once, and each time it re-reads the owner window and its state for
   // this question.
   questionPanel.Loaded+=(_,_)=>{owner=System.Windows.Window.GetWindow(this)as MainWindow;if(owner is null)return;state=owner.GetQuestionState(message.Id,question);questionPanel.DataContext=state;};
   panel.Children.Add(questionPanel);
  }
  var copy=new Button{Content="复制",FontSize=10,Padding=new(7,2,7,2),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new(0,5,0,0),ToolTip="复制原文"};copy.Click+=(_,_)=>NativeMarkdown.Copy(message.Text);panel.Children.Add(copy);
  var card=new Border{Child=panel,Padding=new(message.IsUser?16:2),CornerRadius=new(14),Background=message.IsUser?new SolidColorBrush(System.Windows.Media.Color.FromRgb(34,34,34)):Brushes.Transparent,HorizontalAlignment=message.IsUser?System.Windows.HorizontalAlignment.Right:System.Windows.HorizontalAlignment.Stretch};
  // For user messages this replaces the alignment set above, using a width cap and a left margin
  // instead.
  if(message.IsUser){card.MaxWidth=650;card.HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch;card.Margin=new(60,0,0,0);}
  // Tool messages start collapsed, and the header falls back to a fixed label when Title is blank.
  if(message.IsTool){
   var expander=new System.Windows.Controls.Expander{
    Header=string.IsNullOrWhiteSpace(message.Title)?"执行记录":message.Title,
    Content=card,
    Foreground=Brushes.DimGray,
    IsExpanded=false
   };
   Content=expander;return;
  }
  Content=card;
 }
}
