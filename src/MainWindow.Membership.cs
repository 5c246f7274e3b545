/*
 * Sends forum administration, moderation, group membership and contact commands through the
 * bridge, then refreshes the affected view. Forum changes reload that forum's administration
 * screen, group joins and leaves close the dialog and refresh, and contact answers refresh and
 * reopen the people finder. Shared contacts appear as buttons, each requesting that person's
 * addresses.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace PeerChat;

public partial class MainWindow : Window {
    async Task ManageForumAsync(string id,string target,string role) {
        // The member flag is true for any role except "admin".
        await bridge.CallAsync("forumUpdate",new {id,admins=target,member=role!="admin"}); await ShowForumAdministration(id);
    }
    async Task ModerateAsync(string id,string target,string action) {
        await bridge.CallAsync("forumAct",new {id,action,target=new{person=target}}); await ShowForumAdministration(id);
    }
    async Task JoinGroupAsync(string id){await bridge.CallAsync("joinGroup",new{id});CloseDialog();historyDirty=true;await RefreshAsync();}
    async Task LeaveAsync(string id){
        await bridge.CallAsync("leaveGroup",new{id});
        CloseDialog();
        await RefreshAsync();
        Notify("You will no longer receive messages from this group. Saved history remains here.",false);
    }
    async Task LoadSharedContactsAsync(ComboBox picker,StackPanel results){
        // With no friend selected, the IOException carries the message for the caller.
        if(picker.SelectedItem is not Conversation person){throw new IOException("Add a friend first.");}
        var response=await bridge.CallAsync("browsePeople",new{person=person.Id});
        results.Children.Clear();
        // When "shared" is false, a notice replaces the list and no buttons are built.
        if(!B(response,"shared")){results.Children.Add(Text("This friend has not enabled contact sharing.",12,Muted));return;}
        foreach(var item in response.GetProperty("people").EnumerateArray()){
            string[]addresses=item.GetProperty("addresses").EnumerateArray().Select(address=>address.GetString()!).ToArray();
            var row=new Button{Content=S(item,"name")+(B(item,"contact")?" · already added":" · Add contact"),HorizontalContentAlignment=HorizontalAlignment.Left,Foreground=Accent,Margin=new Thickness(0,5,0,5)};
            // Disabling rows for existing contacts blocks a duplicate request.
            row.IsEnabled=!B(item,"contact");
            // On success the row is relabelled and disabled. Errors go to Notify instead of
            // escaping the event handler.
            row.Click+=async(_,_)=>{try{await bridge.CallAsync("requestContact",new{addresses});row.Content=S(item,"name")+" · Request sent";row.IsEnabled=false;await RefreshAsync();}catch(Exception error){Notify(error.Message,true);}};
            results.Children.Add(row);
        }
        // This is reached only when "people" is an empty array.
        if(results.Children.Count==0)results.Children.Add(Text("No other shared contacts yet.",12,Muted));
    }
    async Task AcceptContactAsync(string id,object sender,RoutedEventArgs e){await bridge.CallAsync("acceptContact",new{id,self=true});await RefreshAsync();FindPeople_Click(sender,e);}
    /// <summary>
    /// Declining reuses "acceptContact" with self set to false.
    /// </summary>
    async Task DeclineContactAsync(string id,object sender,RoutedEventArgs e){await bridge.CallAsync("acceptContact",new{id,self=false});await RefreshAsync();FindPeople_Click(sender,e);}
}
