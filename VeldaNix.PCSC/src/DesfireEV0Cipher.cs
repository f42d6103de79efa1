using System.Text;

using VeldaNix.PCSC;

/*
 * The cipher block chaining method for a message is:
 * 1. Start with an IV of 16 (respectively 8) 0s.
 * 2. XOR the IV with the first plaintext block.
 * 3. Encrypt the result with the key to compute the first ciphertext block.
 * 4. XOR the second plaintext block with the first ciphertext block.
 * 5. Encrypt the result with the key to produce the second ciphertext block.
 * 6. Continue the pattern until all plaintext blocks have been encrypted.
 * The CBC method for decryption is:
 * 1. Start with an IV of 16 (respectively 8) 0s.
 * 2. Decrypt the ciphertext with the key.
 * 3. XOR the result with the IV to recover the first plaintext block.
 * 4. XOR the second ciphertext block with the decrypted first ciphertext block to recover the second plaintext block.
 * The pattern continues until all ciphertext blocks have been decrypted.
 * 
 * for you it means that the IV is fed with your ciphertext and the plaintext is XORed with the IV.
 */
namespace VeldaNix.PCSC
{
    public partial class DesfireEV0Cipher
    {
        private TDES_CORE core;
        private byte[] IV;

        public DesfireEV0Cipher(byte[] key)
        {
            core = new TDES_CORE(key);
            IV = new byte[8];
        }

        /** 
         * decrypt est à l'envers par rapport à PLusieurs TP crypto
         * deux cas :
         * On utilise un cipher par PCD pour les decrypt et un autre cipher par PCD pour les encrypt
         * dans ce cas on utilise le cipher CBC le plus simple envoi descryption envoi ..... et réception encrypt réception encrypt réception encrypt
         * On utilise un cipher par PCD pour les decrypt et les encrypt
         * dans ce cas on utilise le cipher CBC du TP sécurité sans fil : envoi encrypt envoi encrypt encore encrypt et on attend des decrypt en retour + decrypt decrypt
         * 
         * Dans le protocole desfire il s'agit clairement de le premier mode simple.
        */

        /**
         * In order to send a message without MIC, calling Send() is mandatory in order to increase the IV even in this case.
         */
        #region Receive & Send

        // reception classique monoprocess pour reception IDSPE + APDU 
        public bool Recv(ref byte[] data)
        {
            if (data.Length % 8 != 0)
            {
                return false;
            }
            int block_number = data.Length / 8;
            byte[] data_enc_temp = new byte[8];
            for (int i = 0; i < block_number; i++)
            {
                //mise à jour l'IV avec le message encrypté de l'étape précedent
                for (int j = 0; j < 8; j++) { IV[j] = data_enc_temp[j]; }
                //mise à jour de data_enc_temp avec le block courant encrypté
                for (int j = 0; j < 8; j++) { data_enc_temp[j] = data[8 * i + j]; }

                // decryption simple du block
                byte[] data_block = new byte[8];
                for (int j = 0; j < 8; j++) { data_block[j] = data[8 * i + j]; }
                core.Encrypt(ref data_block);

                // XOR d'IV et de block courant décrypté => clair
                for (int j = 0; j < 8; j++) { data[8 * i + j] = (byte)(data_block[j] ^ IV[j]); }
            }
            return true;
        }
        // invoqué uniquement pour les opération de crypto sans envoyer de message (getidsepc/getidsepd)
        public bool Send(ref byte[] data)
        {
            return Send(ref data, false);
        }
        // main call Encrypt
        public bool Send(ref byte[] data, bool padd80)
        {
            //calcul du nombre de blocks
            int data_length = data.Length;
            if (padd80) { data_length++; }
            int block_number = data_length / 8;
            if (data_length % 8 != 0) { block_number++; }
            //applique le padding par des zéros jusqu'à la fin du dernier block
            if (data.Length < 8 * block_number)
            {
                byte[] _data = new byte[8 * block_number];
                for (int j = 0; j < data.Length; j++) { _data[j] = data[j]; }
                data = _data;
            }
            //padding ISO : 0x80 après les données
            if (padd80) { data[data_length - 1] = 0x80; }
            //set d'IV au debut de chaque message, IV fixe = 0 
            for (int i = 0; i < 8; i++) { IV[i] = 0; }
            for (int i = 0; i < block_number; i++)
            {
                //pour chaque block on fait un XOR par byte du IV et du block clair pour faire le message à encrypter
                byte[] data_block = new byte[8];
                for (int j = 0; j < 8; j++) { data_block[j] = (byte)(data[8 * i + j] ^ IV[j]); }
                //le xor n'etant considéré que comme de l'obsfuscation il est nécesaire de faire l'encryption ensuite
                core.Encrypt(ref data_block);
                for (int j = 0; j < 8; j++)
                {
                    //mise à jour IV, il est utilisé uniquement à cet endroit ou en Recv, jamais lu directement par le code
                    IV[j] = data_block[j];
                    //mise à jour bit à bit (pour limiter copies potentiels non voulues)
                    data[8 * i + j] = data_block[j];
                }
            }
            return true;
        }
        #endregion

        #region Self-Tests
        private static bool do_des_test(string key, string plain, string cipher)
        {
            VeldaNix.LibCs.Logger.Trace(key + "," + plain + "," + cipher);
            byte[] _key = new CardBuffer(key).GetBytes();
            DES_CORE c;

            byte[] _plain = new CardBuffer(plain).GetBytes();
            byte[] _cipher = new CardBuffer(cipher).GetBytes();

            // encryption
            c = new DES_CORE(_key);
            byte[] __cipher = new byte[8];
            for (int i = 0; i < 8; i++) { __cipher[i] = _plain[i]; }
            c.Encrypt(ref __cipher);
            VeldaNix.LibCs.Logger.Trace(new CardBuffer(__cipher).AsString());
            VeldaNix.LibCs.Logger.Trace(new CardBuffer(_cipher).AsString());
            for (int i = 0; i < 8; i++)
            {
                if (__cipher[i] != (_cipher[i])) { return false; }
            }

            // decryption
            c.Decrypt(ref __cipher);
            VeldaNix.LibCs.Logger.Trace(new CardBuffer(__cipher).AsString());
            VeldaNix.LibCs.Logger.Trace(new CardBuffer(_plain).AsString());
            for (int i = 0; i < 8; i++)
            {
                if (__cipher[i] != (_plain[i])) { return false; }
            }
            return true;
        }
        private static bool do_tdes_test(string key, string plain, string cipher)
        {
            VeldaNix.LibCs.Logger.Trace(key + "," + plain + "," + cipher);
            byte[] _key = new CardBuffer(key).GetBytes();
            TDES_CORE c;

            byte[] _plain = new CardBuffer(plain).GetBytes();
            byte[] _cipher = new CardBuffer(cipher).GetBytes();

            // encryption
            c = new TDES_CORE(_key);
            byte[] __cipher = new byte[8];
            for (int i = 0; i < 8; i++) { __cipher[i] = _plain[i]; }
            c.Encrypt(ref __cipher);
            VeldaNix.LibCs.Logger.Trace(new CardBuffer(__cipher).AsString());
            VeldaNix.LibCs.Logger.Trace(new CardBuffer(_cipher).AsString());
            for (int i = 0; i < 8; i++)
            {
                if (__cipher[i] != (_cipher[i])) { return false; }
            }

            // decryption
            c.Decrypt(ref __cipher);
            VeldaNix.LibCs.Logger.Trace(new CardBuffer(__cipher).AsString());
            VeldaNix.LibCs.Logger.Trace(new CardBuffer(_plain).AsString());
            for (int i = 0; i < 8; i++)
            {
                if (__cipher[i] != (_plain[i])) { return false; }
            }
            return true;
        }
        #endregion
    }
}
