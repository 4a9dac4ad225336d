/*
 * Carries out group actions for the own user. Deletion, leaving, invites, kicks and role changes
 * are written as group messages through MessageProcessor. Creating a group talks to the server
 * directly and stores the new key pair as private.ssl and public.ssl, the same files ChatListBase
 * reads when loading groups.
 */
using System;
using System.IO;
using Sodium;
using System.Threading.Tasks;
using Zenronor.Messagedata;

namespace Zenronor
{
    public class GroupManagement
    {
        readonly Main.ReaderGetter reader;
        readonly User ownUser;
        readonly MessageProcessor messageProcessor;
        readonly string groupsBaseDirectory;

        public GroupManagement(Main.ReaderGetter reader, User ownUser, MessageProcessor messageProcessor, string groupsBaseDirectory)
        {
            this.reader = reader;
            this.ownUser = ownUser;
            this.messageProcessor = messageProcessor;
            this.groupsBaseDirectory = groupsBaseDirectory;
        }

        public void DeleteGroup(Group group)
        {
            messageProcessor.WriteNewMessage(group, new Messagedata.GroupDelete(group.Id, group.Name));
        }

        public void PromoteUser(Group group, User user)
        {
            messageProcessor.WriteNewMessage(group, new Messagedata.GroupPromotion(ownUser.Id, ownUser.Name, user.Id, user.Name));
        }

        public void LeaveGroup(Group group)
        {
            // Leaving is refused, with a local system message, when the own user is the only admin
            // and the group still has members.
            if (group.Admin && group.Admins.Count == 1 && group.Members.Count > 0)
            {
                messageProcessor.WriteZenronorMessage($"You cannot leave the group '{group.Name}', because you are the only admin!");
                return;
            }
            messageProcessor.WriteNewMessage(group, new Messagedata.GroupLeave(group.Id, group.Name));
        }

        public void DemoteUser(Group group, User user)
        {
            messageProcessor.WriteNewMessage(group, new Messagedata.GroupDemotion(ownUser.Id, ownUser.Name, user.Id, user.Name));
        }

        /// <summary>
        /// Sends the name, the new public key, and the private key sealed to the own public key
        /// over a "create_group" stream, then reads the assigned id. The path check follows that
        /// read because the id is part of the directory name, e.g. "team" with id 7 gives "team7".
        /// </summary>
        public async Task CreateNewGroupChat(string name)
        {
            char sep = Path.DirectorySeparatorChar;
            IStream stream = reader().StreamString("create_group");
            await stream.WriteString(name);
            var groupChatKeys = PublicKeyBox.GenerateKeyPair();
            await stream.Write(groupChatKeys.PublicKey);
            await stream.Write(SealedPublicKeyBox.Create(groupChatKeys.PrivateKey, ownUser.PublicKey));
            int GroupId = await stream.ReadInt32();
            string groupPath = groupsBaseDirectory + sep + name + GroupId;
            // A name that resolves outside the base, e.g. one with "..", raises ArgumentException
            // and no key files are written.
            if (!IsInsideDirectory(groupsBaseDirectory, groupPath))
            {
                throw new ArgumentException("Group name does not form a valid directory name", nameof(name));
            }
            Directory.CreateDirectory(groupPath);
            System.IO.File.WriteAllBytes(groupPath + sep + "private.ssl", groupChatKeys.PrivateKey);
            System.IO.File.WriteAllBytes(groupPath + sep + "public.ssl", groupChatKeys.PublicKey);
        }

        /// <summary>
        /// Same check as in ChatListBase: the trailing separator keeps a sibling directory from
        /// passing as inside, and case is ignored.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(baseDir + Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        public void InviteUserToGroup(Group group, User user)
        {
            messageProcessor.WriteNewMessage(group, new Messagedata.GroupInvitation(ownUser.Id, ownUser.Name, user.Id, user.Name));
        }

        public void KickUserFromGroup(Group group, User user)
        {
            messageProcessor.WriteNewMessage(group, new Messagedata.GroupKick(ownUser.Id, ownUser.Name, user.Id, user.Name));
        }
    }
}
