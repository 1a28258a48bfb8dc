/*
 * Holds one question's answer draft and submission flags, and derives the enabled and status
 * values that the question controls bind to.
 */
using System.ComponentModel;
namespace Bradezo.Windows;
internal sealed class QuestionAnswerState:INotifyPropertyChanged{
 string text="";
 public string Text{get=>text;set{text=value;Changed();}}
 /// <summary>
 /// These flag setters raise no notification, so bound controls update only after Changed runs.
 /// </summary>
 public bool InFlight{get;set;}
 public bool Submitted{get;set;}
 public bool Answered{get;set;}
 public bool CanWrite{get;set;}
 public bool CanAnswer=>CanWrite&&!InFlight&&!Submitted&&!Answered;
 public bool CanSubmit=>CanAnswer&&!string.IsNullOrWhiteSpace(Text);
 /// <summary>
 /// Answered takes precedence over InFlight, which takes precedence over Submitted.
 /// </summary>
 public string Status=>Answered?"已回答":InFlight?"正在提交…":Submitted?"回复已提交，等待确认":"";
 public event PropertyChangedEventHandler? PropertyChanged;
 public void Changed(){foreach(var n in new[]{nameof(Text),nameof(CanAnswer),nameof(CanSubmit),nameof(Status)})PropertyChanged?.Invoke(this,new(n));}
}
