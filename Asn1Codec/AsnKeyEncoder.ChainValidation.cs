/*
 * Detects what kind of key or certificate material a byte buffer holds and turns it into
 * Pkcs12Store entries, then validates a server certificate against its chain, a trust list,
 * revocation lists, a host name and a list of permitted signature algorithms. ParseInput first
 * treats short input as a possible file path, then reads armored blocks, and otherwise tries
 * binary and text formats in a fixed order until one succeeds. It reports the detected format as a
 * numeric code that FormatName turns into a label. VerifyChain runs its checks in sequence on one
 * status value and calls CheckRevocation, which fetches lists through DownloadBytes and splits
 * trusted PEM text with SplitPemCertificates; IsAlgorithmAllowed decides the algorithm check, and
 * OrderEntries reuses NormalizeChain to reorder certificate entries.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;

using System.Security.Cryptography.X509Certificates;
namespace Asn1Codec
{
   internal sealed partial class AsnKeyEncoder

   {
      /// <summary>
      /// Fills store from data and reports back through single-slot arrays: isFile[0] tells whether
      /// data was read from a path, and storeType[0] holds the detected format code. Either array
      /// may be null, and the code then skips writing it.
      /// </summary>
      public static void ParseInput(Pkcs12Store store, byte[] data, String password, DistinguishedNameReader log, bool[] isFile, int[] storeType)
      {
         // The store is reset before anything is added, so only entries from this call are present
         // afterwards.
         store.Reset();
         bool isBlob = true;

         if (isFile != null)
         {
            isFile[0] = false;
         }

         if (storeType != null)
         {
            // Starts at 0 so that input nobody recognizes leaves storeType[0] at 0; every
            // successful branch below overwrites it.
            storeType[0] = 0;
         }

         // Only buffers shorter than 1024 bytes are tried as a file name; a 2000-byte buffer goes
         // straight to format detection even if it happens to be a valid path.
         if (data.Length < 1024)
         {
            String fileName = TextUtil.kU(data);

            // When the file check passes, data is replaced by the file's contents and isBlob turns
            // false, which selects the even member of each format code pair further down.
            if (new FileHandle(fileName).h())
            {
               if (log != null)
               {
                  log.N("Input data is in file format.\r\n");
               }

               data = ReadFileBytes(fileName);

               if (isFile != null)
               {
                  isFile[0] = true;
               }

               isBlob = false;
            }
         }

         // The text form feeds the text-based parsers, while data stays as bytes for the binary
         // attempts and for entries that keep the raw input.
         String text = TextUtil.kV(data);

         // certificates and keys are filled only by the XML attempt; tags, headers and bodies are
         // parallel lists filled by ParseArmoredBlocks and read by the same index.
         ObjectList certificates = new ObjectList();
         ObjectList keys = new ObjectList();
         ObjectList tags = new ObjectList();
         ObjectList headers = new ObjectList();
         ObjectList bodies = new ObjectList();

         // A true result routes the input through the armored-block branch, and the fallback
         // formats below are then never tried, even for blocks whose tag is ignored.
         if (ParseArmoredBlocks(text, tags, headers, bodies))
         {
            if (log != null)
            {
               log.N("Parsed PEM input data successfully.\r\n");
            }

            // These remember the last certificate and the last private key seen, so the pairing
            // step after the loop can combine them.
            CertificateWrapper certificate = null;
            KeyStoreContainer privateKey = null;

            // No try surrounds this loop, so an exception from any block leaves ParseInput with
            // the entries of the earlier blocks already added.
            for (int index = 0; index < tags.Y(); index++)
            {
               // A fresh container per block keeps each entry's key separate; tags that store no
               // key simply leave it unused.
               KeyStoreContainer key = new KeyStoreContainer();

               String tag = (String)tags.e(index);
               System.Collections.Hashtable header = (System.Collections.Hashtable)headers.e(index);
               byte[] body = (byte[])bodies.e(index);

               if (log != null)
               {
                  log.N("current tag: " + tag + "\r\n");
               }

               if (tag.Equals("PKCS7"))
               {
                  Pkcs7Bag bag = new Pkcs7Bag();
                  bag.ParseSignedData(body);

                  if (storeType != null)
                  {
                     // Each format has a code pair chosen by isBlob, odd for in-memory input and
                     // even for file input, and FormatName gives both the same label (12 and 11
                     // both read "P7B"). Every recognized block overwrites the value, so the last
                     // one decides.
                     storeType[0] = isBlob ? 12 : 11;
                  }

                  StoreEntry entry = new StoreEntry();
                  entry.EnvelopeBag = bag;
                  // A PKCS7 entry keeps the whole input data, not just this block's body.
                  entry.EncodedData = data;
                  store.AddEntry(entry);
               }
               else if (tag.Equals("CERTIFICATE"))
               {
                  CertificateWrapper parsed = new CertificateWrapper(body);

                  if (storeType != null)
                  {
                     storeType[0] = isBlob ? 7 : 6;
                  }

                  StoreEntry entry = new StoreEntry();
                  entry.Certificate = parsed;
                  // The certificate entry stores the body passed through TextUtil.P with the
                  // "CERTIFICATE" label, rather than the full input.
                  entry.EncodedData = TextUtil.P(body, "CERTIFICATE");
                  store.AddEntry(entry);
                  certificate = parsed;
               }
               else if (tag.Equals("SSH2 ENCRYPTED PRIVATE KEY"))
               {
                  ImportSshEncryptedKey(key, body, password);

                  if (storeType != null)
                  {
                     storeType[0] = isBlob ? 7 : 6;
                  }

                  StoreEntry entry = new StoreEntry();
                  entry.Key = key;
                  // Key entries store text produced by ExportKeyText from the imported key, so
                  // what is kept reflects the import result rather than the original block.
                  entry.EncodedData = TextUtil.kH(ExportKeyText(key));
                  store.AddEntry(entry);
               }
               else if (tag.Equals("SSH2 PUBLIC KEY"))
               {
                  ImportSshPublicKeyBlob(key, body);

                  if (storeType != null)
                  {
                     storeType[0] = isBlob ? 7 : 6;
                  }

                  StoreEntry entry = new StoreEntry();
                  entry.Key = key;
                  entry.EncodedData = TextUtil.kH(ExportKeyText(key));
                  store.AddEntry(entry);
               }
               else if (tag.Equals("OPENSSH PRIVATE KEY"))
               {
                  ImportOpenSshKey(key, body, password);

                  if (storeType != null)
                  {
                     storeType[0] = isBlob ? 7 : 6;
                  }

                  StoreEntry entry = new StoreEntry();
                  entry.Key = key;
                  entry.EncodedData = TextUtil.kH(ExportKeyText(key));
                  store.AddEntry(entry);
               }
               else if (tag.Equals("ENCRYPTED PRIVATE KEY") || tag.Equals("PRIVATE KEY"))
               {
                  // Both tags share one import call; the boolean computed from the tag is what
                  // tells ImportPkcs8Key whether the body is encrypted.
                  ImportPkcs8Key(key, body, false, tag.Equals("ENCRYPTED PRIVATE KEY"), password);

                  if (storeType != null)
                  {
                     storeType[0] = isBlob ? 7 : 6;
                  }

                  StoreEntry entry = new StoreEntry();
                  entry.Key = key;
                  entry.EncodedData = TextUtil.kH(ExportKeyText(key));
                  store.AddEntry(entry);
                  // Only private-key tags set privateKey, so public-key blocks never take part in
                  // the certificate pairing after the loop.
                  privateKey = key;
               }
               else if (tag.Equals("PUBLIC KEY"))
               {
                  // The body is passed through TextUtil.P with its own label and then TextUtil.kV
                  // before ImportPemPublicKey receives it.
                  ImportPemPublicKey(key, TextUtil.kV(TextUtil.P(body, "PUBLIC KEY")));

                  if (storeType != null)
                  {
                     storeType[0] = isBlob ? 7 : 6;
                  }

                  StoreEntry entry = new StoreEntry();
                  entry.Key = key;
                  entry.EncodedData = TextUtil.kH(ExportKeyText(key));
                  store.AddEntry(entry);
               }
               else
               {
                  // cipher and iv stay null unless the block carries a DEK-Info header, and they
                  // are handed to DecryptPrivateKey in either case.
                  String cipher = null;
                  byte[] iv = null;

                  if (header != null && NetworkHelper.GetDictionaryValue(header, "DEK-Info") != null)
                  {
                     // The DEK-Info value is split at the comma; the first part goes to cipher and
                     // the second, through TextUtil.kP and TextUtil.Y, to iv, so a value without a
                     // comma leaves dekInfo[1] out of range.
                     string[] dekInfo = TextUtil.v((String)NetworkHelper.GetDictionaryValue(header, "DEK-Info"), ",", true);
                     cipher = dekInfo[0];
                     iv = TextUtil.Y(8, TextUtil.kP(dekInfo[1]));
                  }

                  if (tag.Equals("RSA PRIVATE KEY"))
                  {
                     // The body is decrypted before import; the constants 1, 2 and 3 passed to
                     // ImportPrivateKeyBytes are the only thing separating the RSA, DSA and EC
                     // branches.
                     body = DecryptPrivateKey(body, password, cipher, iv, false);
                     ImportPrivateKeyBytes(key, 1, body);

                     if (storeType != null)
                     {
                        storeType[0] = isBlob ? 7 : 6;
                     }

                     StoreEntry entry = new StoreEntry();
                     entry.Key = key;
                     entry.EncodedData = TextUtil.kH(ExportKeyText(key));
                     store.AddEntry(entry);
                     privateKey = key;
                  }
                  else if (tag.Equals("DSA PRIVATE KEY"))
                  {
                     body = DecryptPrivateKey(body, password, cipher, iv, false);
                     ImportPrivateKeyBytes(key, 2, body);

                     if (storeType != null)
                     {
                        storeType[0] = isBlob ? 7 : 6;
                     }

                     StoreEntry entry = new StoreEntry();
                     entry.Key = key;
                     entry.EncodedData = TextUtil.kH(ExportKeyText(key));
                     store.AddEntry(entry);
                     privateKey = key;
                  }
                  else if (tag.Equals("EC PRIVATE KEY"))
                  {
                     body = DecryptPrivateKey(body, password, cipher, iv, false);
                     ImportPrivateKeyBytes(key, 3, body);

                     if (storeType != null)
                     {
                        storeType[0] = isBlob ? 7 : 6;
                     }

                     StoreEntry entry = new StoreEntry();
                     entry.Key = key;
                     entry.EncodedData = TextUtil.kH(ExportKeyText(key));
                     store.AddEntry(entry);
                     privateKey = key;
                  }
                  else if (tag.Equals("RSA PUBLIC KEY"))
                  {
                     ImportPemPublicKey(key, TextUtil.kV(TextUtil.P(body, "RSA PUBLIC KEY")));

                     if (storeType != null)
                     {
                        storeType[0] = isBlob ? 7 : 6;
                     }

                     StoreEntry entry = new StoreEntry();
                     entry.Key = key;
                     entry.EncodedData = TextUtil.kH(ExportKeyText(key));
                     store.AddEntry(entry);
                  }
                  else if (tag.Equals("DSA PUBLIC KEY"))
                  {
                     ImportPemPublicKey(key, TextUtil.kV(TextUtil.P(body, "DSA PUBLIC KEY")));

                     if (storeType != null)
                     {
                        storeType[0] = isBlob ? 7 : 6;
                     }

                     StoreEntry entry = new StoreEntry();
                     entry.Key = key;
                     entry.EncodedData = TextUtil.kH(ExportKeyText(key));
                     store.AddEntry(entry);
                  }
                  else if (tag.Equals("EC PUBLIC KEY"))
                  {
                     ImportPemPublicKey(key, TextUtil.kV(TextUtil.P(body, "EC PUBLIC KEY")));

                     if (storeType != null)
                     {
                        storeType[0] = isBlob ? 7 : 6;
                     }

                     StoreEntry entry = new StoreEntry();
                     entry.Key = key;
                     entry.EncodedData = TextUtil.kH(ExportKeyText(key));
                     store.AddEntry(entry);
                  }
                  else if (tag.Equals("SECURITY KEY"))
                  {
                     // This branch loads from the whole input text rather than this block's body,
                     // and sets code 22 without regard to isBlob.
                     Pkcs11CertificateStore securityKey = new Pkcs11CertificateStore();
                     securityKey.Load(text, password);

                     if (storeType != null)
                     {
                        storeType[0] = 22;
                     }

                     StoreEntry entry = new StoreEntry();
                     entry.SecretKey = securityKey;
                     entry.EncodedData = data;
                     store.AddEntry(entry);
                  }
                  else
                  {
                     // Blocks with any other tag are only logged; nothing is added for them and
                     // storeType keeps its previous value.
                     if (log != null)
                     {
                        log.N("Unknown PEM tag (" + tag + ") was ignored.\r\n");
                     }
                  }
               }
            }

            // When tags.Y() is 2 and one block was a certificate and another a private key, they
            // are combined into a PFX with the same password and loaded through LoadPrivateKey.
            // The separate entries added in the loop stay in the store, and storeType is set back
            // to the PEM pair.
            if (tags.Y() == 2 && certificate != null && privateKey != null)
            {
               byte[] pfx = CreatePfx(certificate.CertificateStructure.SignedDataChoice, password, privateKey, null);
               LoadPrivateKey(store, pfx, password);

               if (storeType != null)
               {
                  storeType[0] = isBlob ? 7 : 6;
               }
            }
         }
         else
         {
            // Base64 text is decoded into data first, so the binary attempts below and the raw SSH
            // blob attempt at the end see decoded bytes.
            if (IsBase64(text))
            {
               data = TextUtil.c(text);
            }

            // The four binary attempts run only for well-formed encoded data and in a fixed order:
            // PFX, X509 certificate, P7B, then BCFKS. The first one that does not throw adds its
            // entry and returns.
            if (BerStream.IsWellFormed(data, true))
            {
               try
               {
                  SafeBagLoader pfx = new SafeBagLoader();
                  pfx.LoadContents(data, password);

                  if (storeType != null)
                  {
                     storeType[0] = isBlob ? 3 : 2;
                  }

                  StoreEntry entry = new StoreEntry();
                  entry.SafeBag = pfx;
                  entry.EncodedData = data;
                  store.AddEntry(entry);

                  if (log != null)
                  {
                     log.N("Successfully parsed ASN.1 input data as PFX certificate.\r\n");
                  }

                  return;
               }
               catch (Exception ex)
               {
                  if (log != null)
                  {
                     log.N("Parsing ASN.1 input data as PFX certificate failed: " + ErrorCodeException.GetFullMessage(ex) + "\r\n");
                  }

                  // A PFX failure carrying error code 500 stops parsing at once: storeType reports
                  // PFX, no entry is added and no later format is tried.
                  if (ex is ErrorCodeException)
                  {
                     if (((ErrorCodeException)ex).GetErrorCode() == 500)
                     {
                        if (storeType != null)
                        {
                           storeType[0] = isBlob ? 3 : 2;
                        }

                        return;
                     }
                  }
               }

               try
               {
                  CertificateWrapper parsed = new CertificateWrapper(data);

                  if (storeType != null)
                  {
                     storeType[0] = isBlob ? 7 : 6;
                  }

                  StoreEntry entry = new StoreEntry();
                  entry.Certificate = parsed;
                  // As in the armored branch, the certificate entry keeps the input passed through
                  // TextUtil.P with the "CERTIFICATE" label.
                  entry.EncodedData = TextUtil.P(data, "CERTIFICATE");
                  store.AddEntry(entry);

                  if (log != null)
                  {
                     log.N("Successfully parsed ASN.1 input data as X509 certificate.\r\n");
                  }

                  return;
               }
               catch (Exception ex)
               {
                  if (log != null)
                  {
                     log.N("Parsing ASN.1 input data as X509 certificate failed: " + ErrorCodeException.GetFullMessage(ex) + "\r\n");
                  }
               }

               try
               {
                  Pkcs7Bag bag = new Pkcs7Bag();
                  bag.ParseSignedData(data);

                  if (storeType != null)
                  {
                     storeType[0] = isBlob ? 12 : 11;
                  }

                  StoreEntry entry = new StoreEntry();
                  entry.EnvelopeBag = bag;
                  entry.EncodedData = data;
                  store.AddEntry(entry);

                  if (log != null)
                  {
                     log.N("Successfully parsed ASN.1 input data as P7B certificate.\r\n");
                  }

                  return;
               }
               catch (Exception ex)
               {
                  if (log != null)
                  {
                     log.N("Parsing ASN.1 input data as P7B certificate failed: " + ErrorCodeException.GetFullMessage(ex) + "\r\n");
                  }
               }

               try
               {
                  BcfksKeyStore bcfks = new BcfksKeyStore();
                  // BCFKS is the last binary attempt; if it also throws, control falls through to
                  // the text formats below.
                  bcfks.LoadStore(data, password);

                  if (storeType != null)
                  {
                     storeType[0] = isBlob ? 21 : 20;
                  }

                  StoreEntry entry = new StoreEntry();
                  entry.BcfksBag = bcfks;
                  entry.EncodedData = data;
                  store.AddEntry(entry);

                  if (log != null)
                  {
                     log.N("Successfully parsed ASN.1 input data as PFX certificate.\r\n");
                  }

                  return;
               }
               catch (Exception ex)
               {
                  if (log != null)
                  {
                     log.N("Parsing ASN.1 input data as BCFKS certificate failed: " + ErrorCodeException.GetFullMessage(ex) + "\r\n");
                  }
               }
            }

            // The text attempts run for every non-armored input, including well-formed binary data
            // whose four binary attempts all failed. Their order is XML, PPK, JWK, OpenSSH public
            // key line, then raw SSH public key blob.
            try
            {
               // ParseXmlKey fills the certificates and keys lists, and each item becomes its own
               // entry after the storeType is set.
               ParseXmlKey(text, certificates, keys);

               if (storeType != null)
               {
                  storeType[0] = isBlob ? 17 : 16;
               }

               for (int index = 0; index < certificates.Y(); index++)
               {
                  StoreEntry entry = new StoreEntry();
                  entry.Certificate = (CertificateWrapper)certificates.e(index);
                  entry.EncodedData = TextUtil.P(entry.Certificate.GetEncoded(), "CERTIFICATE");
                  store.AddEntry(entry);
               }

               for (int index = 0; index < keys.Y(); index++)
               {
                  StoreEntry entry = new StoreEntry();
                  entry.Key = (KeyStoreContainer)keys.e(index);
                  entry.EncodedData = TextUtil.kH(ExportKeyText(entry.Key));
                  store.AddEntry(entry);
               }

               if (log != null)
               {
                  log.N("Successfully parsed ASCII input data as XML.\r\n");
               }

               return;
            }
            catch (Exception ex)
            {
               if (log != null)
               {
                  log.N("Parsing input data as XML failed: " + ErrorCodeException.GetFullMessage(ex) + "\r\n");
               }
            }

            try
            {
               KeyStoreContainer key = new KeyStoreContainer();
               LoadPpkKey(key, text, password);

               if (storeType != null)
               {
                  storeType[0] = isBlob ? 15 : 14;
               }

               StoreEntry entry = new StoreEntry();
               entry.Key = key;
               entry.EncodedData = TextUtil.kH(ExportKeyText(key));
               store.AddEntry(entry);

               if (log != null)
               {
                  log.N("Successfully parsed ASCII input data as PPK.\r\n");
               }

               return;
            }
            catch (Exception ex)
            {
               if (log != null)
               {
                  log.N("Parsing input data as PPK failed: " + ErrorCodeException.GetFullMessage(ex) + "\r\n");
               }

               // A failure whose full message equals KeyAlgorithmName ends parsing with the PPK
               // code and no entry, so JWK and SSH formats are not tried for that input.
               if (ErrorCodeException.GetFullMessage(ex).Equals(KeyAlgorithmName))
               {
                  if (storeType != null)
                  {
                     storeType[0] = isBlob ? 15 : 14;
                  }

                  return;
               }
            }

            try
            {
               KeyStoreContainer key = new KeyStoreContainer();
               ParseJwkKey(key, text);

               if (storeType != null)
               {
                  storeType[0] = isBlob ? 19 : 18;
               }

               StoreEntry entry = new StoreEntry();
               entry.Key = key;
               entry.EncodedData = TextUtil.kH(ExportKeyText(key));
               store.AddEntry(entry);

               if (log != null)
               {
                  log.N("Successfully parsed ASCII input data as JWK.\r\n");
               }

               return;
            }
            catch (Exception ex)
            {
               if (log != null)
               {
                  log.N("Parsing input data as JWK failed: " + ErrorCodeException.GetFullMessage(ex) + "\r\n");
               }
            }

            try
            {
               KeyStoreContainer key = new KeyStoreContainer();
               // The OpenSSH attempt parses the text line, while the next attempt parses the bytes
               // in data; both use the pair 10 and 13, here with 10 for in-memory input and 13 for
               // file input.
               ImportSshPublicKeyLine(key, text);

               if (storeType != null)
               {
                  storeType[0] = isBlob ? 10 : 13;
               }

               StoreEntry entry = new StoreEntry();
               entry.Key = key;
               entry.EncodedData = TextUtil.kH(ExportKeyText(key));
               store.AddEntry(entry);

               if (log != null)
               {
                  log.N("Successfully parsed ASCII input data as OpenSSH public key.\r\n");
               }

               return;
            }
            catch (Exception ex)
            {
               if (log != null)
               {
                  log.N("Parsing input data as OpenSSH public key failed: " + ErrorCodeException.GetFullMessage(ex) + "\r\n");
               }
            }

            try
            {
               KeyStoreContainer key = new KeyStoreContainer();
               ImportSshPublicKeyBlob(key, data);

               if (storeType != null)
               {
                  storeType[0] = isBlob ? 10 : 13;
               }

               StoreEntry entry = new StoreEntry();
               entry.Key = key;
               entry.EncodedData = TextUtil.kH(ExportKeyText(key));
               store.AddEntry(entry);

               if (log != null)
               {
                  log.N("Successfully parsed ASCII input data as SSH public key without header.\r\n");
               }

               return;
            }
            catch (Exception ex)
            {
               if (log != null)
               {
                  log.N("Parsing input data as SSH public key without header failed: " + ErrorCodeException.GetFullMessage(ex) + "\r\n");
               }
            }

            // Reaching this point means every attempt threw; nothing was added and storeType[0]
            // still holds the 0 set at the start.
            if (log != null)
            {
               log.N("All attempts to parse the input data failed.\n");
            }
         }
      }

      /// <summary>
      /// Returns true when text is base64 laid out in lines: runs of alphabet characters, separated
      /// by whitespace that includes a line break, optionally ending in one or two '=' signs. The
      /// total count of characters, padding included, must be a positive multiple of 4.
      /// </summary>
      public static bool IsBase64(String text)
      {
         int position = 0;
         int length = text.Length;
         char current = ' ';

         // After the leading skip, empty or whitespace-only text returns false.
         position = SkipWhitespace(text, position);

         if (position >= length)
         {
            return false;
         }

         int count = 0;
         bool lineBreak = false;

         while (position < length)
         {
            while (position < length)
            {
               current = text[position];

               // Consumes a run of base64 alphabet characters and counts each; the first other
               // character, or the end of the text, stops the run.
               if ((current == '/') ||
                   (current == '+') ||
                   (current >= '0' && current <= '9') ||
                   (current >= 'a' && current <= 'z') ||
                   (current >= 'A' && current <= 'Z'))
               {
                  position++;
                  count++;
               }
               else
               {
                  break;
               }
            }

            if (position >= length)
            {
               break;
            }

            // A whitespace run between data runs is accepted only if it holds a CR or LF; trailing
            // whitespace at the end is accepted without one.
            if ((current == ' ') || (current == '\t') || (current == '\r') || (current == '\n'))
            {
               lineBreak = false;

               while (position < length && (current == ' ' || current == '\t' || current == '\r' || current == '\n'))
               {
                  lineBreak = lineBreak || (current == '\r' || current == '\n');
                  position++;

                  if (position < length)
                  {
                     current = text[position];
                  }
               }

               if (position >= length)
               {
                  break;
               }

               // For "QUJD RA==" the gap holds only a space, so lineBreak stays false and the
               // method returns false.
               if (!lineBreak)
               {
                  return false;
               }
            }
            else
            {
               // Padding is counted like data, but at most two '=' are consumed before the loop
               // ends, so a third '=' is left for the final check to reject unless SkipWhitespace
               // passes over it.
               if (current == '=')
               {
                  position++;
                  count++;

                  if (position < length && (text[position] == '='))
                  {
                     position++;
                     count++;
                  }

                  break;
               }
               else
               {
                  // Any character that is neither alphabet, whitespace nor '=' makes the text
                  // non-base64.
                  return false;
               }
            }
         }

         position = SkipWhitespace(text, position);
         // "QUJD\r\nRA==" counts 4, then 2, then 2 padding characters for 8, a multiple of 4, so
         // it is accepted; "QUJDR" counts 5 and is rejected.
         return position >= length && count > 0 && count % 4 == 0;
      }

      /// <summary>
      /// Maps the format codes written by ParseInput to display labels; the two codes in each pair
      /// share one label, so the label does not show whether the input came from a file.
      /// </summary>
      public static String FormatName(int storeType)
      {
         switch (storeType)
         {
            case 0:
               {
                  return "User";
               }

            case 1:
               {
                  return "Machine";
               }

            case 2:
            case 3:
               {
                  return "PFX";
               }

            case 4:
            case 5:
               {
                  return "JKS";
               }

            case 6:
            case 7:
               {
                  return "PEM";
               }

            case 8:
            case 9:
               {
                  return "Public Key";
               }

            case 11:
            case 12:
               {
                  return "P7B";
               }

            case 10:
            case 13:
               {
                  return "SSH Public Key";
               }

            case 14:
            case 15:
               {
                  return "PPK";
               }

            case 16:
            case 17:
               {
                  return "XML";
               }

            case 18:
            case 19:
               {
                  return "JWK";
               }

            case 20:
            case 21:
               {
                  return "BCFKS";
               }

            // 99 maps to "Auto", and any code not listed here, including those outside 0 to 21,
            // yields "Unknown".
            case 99:
               {
                  return "Auto";
               }
         }

         return "Unknown";
      }

      /// <summary>
      /// Cuts text at each certificate BEGIN marker and returns the pieces in order, each starting
      /// at a marker except possibly the first.
      /// </summary>
      public static String[] SplitPemCertificates(String text)
      {
         ItemListWrapper parts = new ItemListWrapper();
         int start = 0;
         int next = 0;

         while (true)
         {
            // Searches with ordinal comparison from next, which is always one past the last hit,
            // so the same marker is not found twice.
            next = text.IndexOf("-----BEGIN CERTIFICATE-----", next, System.StringComparison.Ordinal);

            // Only a marker found beyond start closes a piece. For text that begins with the
            // marker, the hit at 0 equals start, adds nothing, and the search moves on through
            // next++.
            if (next > start)
            {
               parts.Add(TextUtil.l(text, start, next));
               start = next;
            }
            else
            {
               // With no marker left, the remainder from start is added through TextUtil.X. Since
               // start never drops below 0, text without any marker, or empty text, still yields
               // one piece.
               if (next < 0)
               {
                  if (start >= 0)
                  {
                     parts.Add(TextUtil.X(text, start));
                  }

                  break;
               }
            }

            next++;
         }

         return parts.ToArray();
      }

      /// <summary>
      /// Fetches url with an HTTP GET that follows redirects and returns the body bytes.
      /// </summary>
      private static byte[] DownloadBytes(String url)
      {
         System.Net.HttpWebRequest request = null;
         System.Net.HttpWebResponse response = null;

         System.IO.MemoryStream result = new System.IO.MemoryStream();

         // Any exception is swallowed, so a failed request returns whatever was buffered before
         // the failure, usually an empty array.
         try
         {
            request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            request.Method = "GET";
            request.AllowAutoRedirect = true;
            response = (System.Net.HttpWebResponse)request.GetResponse();

            // Only a 200 status body is read; any other status returns an empty array.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
               System.IO.Stream stream = response.GetResponseStream();

               byte[] buffer = new byte[4096];
               // The body is copied in 4096-byte chunks until Read returns 0.
               int read = stream.Read(buffer, 0, buffer.Length);

               while (read > 0)
               {
                  result.Write(buffer, 0, read);

                  read = stream.Read(buffer, 0, buffer.Length);
               }
            }
         }
         catch (Exception)
         {
         }
         finally
         {
            if (response != null)
               response.Close();
         }

         return result.ToArray();
      }

      /// <summary>
      /// Returns a status code and writes a human-readable status to statusText[0]; errors[0] is
      /// written only when an unexpected exception occurs. statusText must have at least one slot,
      /// since it is written unconditionally.
      /// </summary>
      public static uint VerifyChain(CertificateRecord certificate, ObjectList chain, String trustedCertificates, String trustStore, int flags, String serverName, String allowedAlgorithms, String[] errors, String[] statusText, bool checkRevocation)
      {
         // Status starts at TlsUtilities.InitialSequence, and each later check runs only while it
         // still has that value, except the algorithm check at the end.
         uint status = TlsUtilities.InitialSequence;
         statusText[0] = "OK";

         // Bit 1 of flags skips the validity-period check. A failure sets ClientSequenceBase,
         // which then skips chain, revocation and name checks, but not the algorithm check.
         if ((flags & 1) == 0)
         {
            int validity = certificate.GetValidityState();

            if (validity != 0)
            {
               statusText[0] = "A required certificate is not within its validity period.";
               status = TlsUtilities.ClientSequenceBase;
            }
         }

         // The chain strings are joined with CRLF so that a multi-entry chain can be loaded as one
         // record below.
         String chainText = "";

         for (int index = 0; index < chain.Y(); index++)
         {
            if (chainText.Length > 0)
            {
               chainText += "\r\n";
            }

            chainText += (String)chain.e(index);
         }

         try
         {
            RdnEncoder validator = new RdnEncoder();
            CertificateRecord chainCertificate = certificate;

            // With more than one chain entry, a type 9 record built from the joined text and named
            // after the certificate is what gets validated; otherwise the certificate itself is
            // used.
            if (chain.Y() > 1 && chainText.Length > 0)
            {
               chainCertificate = new CertificateRecord(9, chainText, "", certificate.GetName());
            }

            if (status == TlsUtilities.InitialSequence)
            {
               // Each trusted PEM certificate becomes a type 7 record named "*", and the validator
               // receives them through SetEntries before validating.
               if (!TextUtil.ky(trustedCertificates))
               {
                  String[] trustedList = SplitPemCertificates(trustedCertificates);
                  ObjectList trusted = new ObjectList();

                  for (int index = 0; index < trustedList.Length; index++)
                  {
                     CertificateRecord trustedCertificate = new CertificateRecord(7, trustedList[index], "", "*");
                     trusted.Add(trustedCertificate);
                  }

                  validator.SetEntries(trusted);
               }

               // A nonzero result marks the chain as ending in an untrusted root, but revocation
               // is still checked and may replace this status.
               if (validator.SetFlagsAndEncode(chainCertificate, trustStore, flags) != 0)
               {
                  status = TlsUtilities.ServerSequenceBase;
                  statusText[0] = "A certification chain processed correctly but terminated in a root certificate not trusted by the trust provider.";
               }

               // Revocation covers the certificate at start index 0, then each chain entry from
               // index 1, then each trusted certificate from index 1. The first ErrorCodeException
               // ends all three loops and its code and description become the result.
               if (checkRevocation)
               {
                  try
                  {
                     CheckRevocation(certificate, 0, chainCertificate, chain, trustedCertificates);

                     for (int index = 1; index < chain.Y(); index++)
                     {
                        CertificateRecord chainEntry = new CertificateRecord(9, (String)chain.e(index), "", "*");

                        CheckRevocation(chainEntry, index, chainCertificate, chain, trustedCertificates);
                     }

                     if (!TextUtil.ky(trustedCertificates))
                     {
                        String[] trustedList = SplitPemCertificates(trustedCertificates);
                        {
                           for (int index = 1; index < trustedList.Length; index++)
                           {
                              CertificateRecord chainEntry = new CertificateRecord(9, trustedList[index], "", "*");

                              CheckRevocation(chainEntry, index, chainCertificate, chain, trustedCertificates);
                           }
                        }
                     }
                  }
                  catch (ErrorCodeException ex)
                  {
                     status = (uint)ex.GetErrorCode();
                     statusText[0] = ex.GetDescription();
                  }
               }
            }
         }
         catch (Exception ex)
         {
            // Any other exception, from validation or from revocation checks that throw something
            // else, sets status 275 and records the message in errors[0].
            errors[0] = "Error verifying certificate chain: " + ErrorCodeException.GetFullMessage(ex);
            status = 275u;
         }

         if (status == TlsUtilities.InitialSequence)
         {
            // The name check passes when TextUtil.ky is true for serverName, or the name matches
            // through MatchCommonName or, with the subject key identifier, through
            // MatchSubjectAltName; otherwise status becomes 275.
            if (!(TextUtil.ky(serverName) || TlsUtilities.MatchCommonName(certificate.GetName(), serverName) || TlsUtilities.MatchSubjectAltName(certificate.GetSubjectKeyIdentifier(), serverName)))
            {
               status = 275u;
               statusText[0] = "Server name does not match server certificate";
            }
         }

         // This check runs whatever the status is, and a failure returns 280 at once, replacing
         // any earlier status and text.
         if ((!TextUtil.ky(allowedAlgorithms) && (certificate != null && certificate.GetSignatureAlgorithm() != null)))
         {
            String algorithm = certificate.GetSignatureAlgorithm().Trim();
            bool allowed = true;

            // Each recognized label is mapped to a hash and signature pair for IsAlgorithmAllowed;
            // for RSA_SHA256RSA with allowedAlgorithms "sha256-rsa", the pair is ("sha256", "rsa")
            // and is allowed.
            if (TextUtil.W(algorithm, "sha1RSA"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha1", "rsa");
            }
            else if (TextUtil.W(algorithm, "DATA_STRUCTURE"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha1", "dsa");
            }
            else if (TextUtil.W(algorithm, "dsa-with-sha256"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha256", "dsa");
            }
            else if (TextUtil.W(algorithm, "RSA_MD5"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "md5", "rsa");
            }
            else if (TextUtil.W(algorithm, "RSA_MD5RSA"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "md5", "rsa");
            }
            else if (TextUtil.W(algorithm, "RSA_SHA1RSA"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha1", "rsa");
            }
            else if (TextUtil.W(algorithm, "RSA_SHA256RSA"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha256", "rsa");
            }
            else if (TextUtil.W(algorithm, "RSA_SHA384RSA"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha384", "rsa");
            }
            else if (TextUtil.W(algorithm, "RSA_SHA512RSA"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha512", "rsa");
            }
            else if (TextUtil.W(algorithm, "RSA_SHA224RSA"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha224", "rsa");
            }
            else if (TextUtil.W(algorithm, "ECDSA_SHA1"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha1", "ecdsa");
            }
            else if (TextUtil.W(algorithm, "ECDSA_SHA224"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha224", "ecdsa");
            }
            else if (TextUtil.W(algorithm, "ECDSA_SHA256"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha256", "ecdsa");
            }
            else if (TextUtil.W(algorithm, "ECDSA_SHA384"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha384", "ecdsa");
            }
            else if (TextUtil.W(algorithm, "ECDSA_SHA512"))
            {
               allowed = IsAlgorithmAllowed(allowedAlgorithms, "sha512", "ecdsa");
            }
            else
            {
               // A label matching none of the branches returns 280, even if allowedAlgorithms
               // would accept every pair.
               statusText[0] = "Unrecognized server certificate signature algorithm (" + algorithm + ").";
               return 280u;
            }

            if (!allowed)
            {
               statusText[0] = "Unsupported certificate signature algorithm (" + algorithm + "). Supported signature algorithms: " + allowedAlgorithms;
               return 280u;
            }
         }

         return status;
      }

      /// <summary>
      /// Throws ErrorCodeException 280 if a revocation list names this certificate's serial number
      /// or if a list's signature does not verify against its issuer. startIndex is where the
      /// issuer search starts within the chain.
      /// </summary>
      private static void CheckRevocation(CertificateRecord certificate, int startIndex, CertificateRecord chainCertificate, ObjectList chain, String trustedCertificates)
      {
         ObjectList distributionPoints = certificate.GetCrlDistributionPoints();

         for (int index = 0; index < distributionPoints.Y(); index++)
         {
            String url = ((String)distributionPoints.e(index)).Trim();

            // Only http and https distribution points are fetched; other schemes are skipped.
            if (!(url.StartsWith("http://", System.StringComparison.Ordinal) || url.StartsWith("https://", System.StringComparison.Ordinal)))
            {
               continue;
            }

            KeyRecord crl = new KeyRecord();
            // Each point is downloaded and parsed; the parsed list supplies the issuer name in
            // Alias, the revoked serials in KeyBlobs and their dates in Labels.
            crl.Parse(DownloadBytes(url));
            CertificateRecord issuer = null;

            // With a multi-entry chain, the issuer is the first chain certificate from startIndex
            // onward whose normalized name equals crl.Alias.
            if (chain.Y() > 1)
            {
               CertificateRecord[] chainCertificates = chainCertificate.GetChain();

               for (int position = startIndex; position < chainCertificates.Length; position++)
               {
                  CertificateRecord candidate = chainCertificates[position];

                  String issuerName = NormalizeDistinguishedName(candidate.GetName());

                  if (crl.Alias.Equals(issuerName))
                  {
                     issuer = candidate;
                     break;
                  }
               }
            }

            // If the chain gave no issuer, the trusted certificates are searched in the same way.
            if (issuer == null && !TextUtil.ky(trustedCertificates))
            {
               String[] trustedList = SplitPemCertificates(trustedCertificates);

               for (int position = 0; position < trustedList.Length; position++)
               {
                  CertificateRecord candidate = new CertificateRecord(7, trustedList[position], "", "*");

                  String issuerName = NormalizeDistinguishedName(candidate.GetName());

                  if (crl.Alias.Equals(issuerName))
                  {
                     issuer = candidate;
                     break;
                  }
               }
            }

            // The signature of the list is verified only when an issuer was found; with no issuer
            // the revocation entries are still checked.
            if (issuer != null)
            {
               if (!VerifySignature(crl.Payload, crl.Fingerprint, crl.Label, issuer))
               {
                  throw new ErrorCodeException(280, "Server CRL cert signature mismatched.");
               }
            }

            // A list without revoked entries needs no serial comparison, so the next distribution
            // point is taken.
            if (crl.KeyBlobs.Y() == 0)
            {
               continue;
            }

            // The serial is converted once through TextUtil.kr and compared bytewise with each
            // revoked entry; the date shown comes from Labels at the same index.
            byte[] serialNumber = TextUtil.kr(certificate.GetSerialNumber());

            for (int entry = 0; entry < crl.KeyBlobs.Y(); entry++)
            {
               if (BytesEqual((byte[])crl.KeyBlobs.e(entry), serialNumber))
               {
                  throw new ErrorCodeException(280, "The certificate was revoked. The revocation date is: " + crl.Labels.e(entry));
               }
            }
         }
      }

      /// <summary>
      /// Decides whether a hash and signature pair is allowed by a comma list of "hash-signature"
      /// entries such as "sha256-rsa,sha384-ecdsa".
      /// </summary>
      private static bool IsAlgorithmAllowed(String allowedList, String hash, String signature)
      {
         string[] entries = TextUtil.y(allowedList, ",", true, true);
         bool hashAllowed = false;
         bool signatureAllowed = false;

         for (int index = 0; index < entries.Length; index++)
         {
            // Entries that do not split into exactly two parts at "-" are ignored.
            string[] parts = TextUtil.y(entries[index], "-", true, true);

            if (parts.Length == 2)
            {
               // Entry parts are trimmed and lowercased with the invariant culture, while hash and
               // signature are compared as given, so callers must pass lowercase values.
               String entryHash = parts[0].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);
               String entrySignature = parts[1].Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture);

               // The hash and signature flags are set independently; once either becomes true it
               // stays true for later entries.
               if (!hashAllowed)
               {
                  if (entryHash.Equals("none") && entryHash.Equals(hash))
                  {
                     hashAllowed = true;
                  }
                  else if (entryHash.Equals("md5") && entryHash.Equals(hash))
                  {
                     hashAllowed = true;
                  }
                  else if (entryHash.Equals("sha1") && entryHash.Equals(hash))
                  {
                     hashAllowed = true;
                  }
                  else if (entryHash.Equals("sha224") && entryHash.Equals(hash))
                  {
                     hashAllowed = true;
                  }
                  else if (entryHash.Equals("sha256") && entryHash.Equals(hash))
                  {
                     hashAllowed = true;
                  }
                  else if (entryHash.Equals("sha384") && entryHash.Equals(hash))
                  {
                     hashAllowed = true;
                  }
                  else if (entryHash.Equals("sha512") && entryHash.Equals(hash))
                  {
                     hashAllowed = true;
                  }
                  else if (entryHash.Equals("all"))
                  {
                     hashAllowed = true;
                  }
               }

               if (!signatureAllowed)
               {
                  if (entrySignature.Equals("anonymous") && entrySignature.Equals(signature))
                  {
                     signatureAllowed = true;
                  }
                  else if (entrySignature.Equals("rsa") && entrySignature.Equals(signature))
                  {
                     signatureAllowed = true;
                  }
                  else if (entrySignature.Equals("dsa") && entrySignature.Equals(signature))
                  {
                     signatureAllowed = true;
                  }
                  else if (entrySignature.Equals("ecdsa") && entrySignature.Equals(signature))
                  {
                     signatureAllowed = true;
                  }
                  else if (entrySignature.Equals("all"))
                  {
                     signatureAllowed = true;
                  }
               }

               // The loop ends as soon as both flags are set, since later entries cannot change
               // the result.
               if (hashAllowed && signatureAllowed)
               {
                  break;
               }
            }
         }

         return (hashAllowed && signatureAllowed);
      }

      /// <summary>
      /// Reorders a list of CertificateEntry items to match the order NormalizeChain gives their
      /// certificates.
      /// </summary>
      public static void OrderEntries(ObjectList entries)
      {
         ObjectList originals = new ObjectList();
         ObjectList certificates = new ObjectList();

         for (int index = 0; index < entries.Y(); index++)
         {
            // originals keeps the entries in input order so each one can be found again after its
            // certificate has moved.
            certificates.Add(((CertificateEntry)entries.e(index)).Certificate);
            originals.Add(entries.e(index));
         }

         NormalizeChain(certificates);

         for (int index = 0; index < entries.Y(); index++)
         {
            // Each entry's new index is the position of its certificate in the reordered list, and
            // the entry is then passed with that index to entries.i.
            int position = certificates.IndexOf(((CertificateEntry)originals.e(index)).Certificate);
            entries.i(originals.e(index), position);
         }
      }

      /// <summary>
      /// Rebuilds chain in place around its first element, walking outward with FindMatchingEntry.
      /// Lists with zero or one element are returned unchanged.
      /// </summary>
      public static void NormalizeChain(ObjectList chain)
      {
         if (chain.Y() <= 1)
         {
            return;
         }

         ObjectList ordered = new ObjectList();
         // The first element seeds the ordered list and is passed to chain.t before the search
         // starts.
         CertificateChoice current = (CertificateChoice)chain.e(0);
         chain.t(0);
         ordered.Add(current);

         while (true)
         {
            // The search with true is repeated from each newly found certificate, and each result
            // is passed to ordered.v with position 0, so the seed ends up after every certificate
            // found this way.
            CertificateChoice issuer = FindMatchingEntry(current, chain, true);

            if (issuer != null)
            {
               current = issuer;
               ordered.v(current, 0);
            }
            else
            {
               break;
            }
         }

         // The second walk starts from the last element of ordered and follows FindMatchingEntry
         // with false, appending each result.
         current = (CertificateChoice)ordered.e(ordered.Y() - 1);

         while (true)
         {
            CertificateChoice subject = FindMatchingEntry(current, chain, false);

            if (subject != null)
            {
               current = subject;
               ordered.Add(current);
            }
            else
            {
               break;
            }
         }

         // Whatever chain still holds after both walks is appended after the linked run, in its
         // current order.
         for (int index = 0; index < chain.Y(); index++)
         {
            ordered.Add(chain.e(index));
         }

         // chain is cleared and refilled rather than replaced, so callers holding this list see
         // the new order.
         chain.Clear();

         for (int index = 0; index < ordered.Y(); index++)
         {
            chain.Add(ordered.e(index));
         }
      }
   }
}
