/*
 * Delegate for contact-export progress events, passing the sender and a PersonProgressEventArgs.
 */
namespace IPod
{
    public delegate void PersonProgressEventHandler(object sender, PersonProgressEventArgs e);
}
