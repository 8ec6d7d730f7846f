/*
 * Uses reflection on Mono's internal security types to point the current-user certificate stores
 * at a "cert" folder under Unity's persistent data path, and then adds three bundled certificates
 * to those stores. Load walks a chain of type, constructor and field lookups. It returns false if
 * any link is missing or anything throws, and it returns true only when the whole chain completes.
 * After the stores are replaced, it creates an AES provider through CryptoConfig and, if that
 * provider has a non-public PaddingValue field, sets the field to PaddingMode.None.
 */
using System;

using Game.Entity;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Lib.Engine.Workers;

public class X509Loader : SyviTia
{
    private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(X509Loader));

    public X509Loader()
    {
    }

    public static bool Load()
    {
        try
        {
            log.Info("Loading store manager type");
            var storeManager = Type.GetType("Mono.Security.X509.X509StoreManager, Mono.Security");
            if (storeManager != null)
            {
                log.Info("Loading X509Stores type");
                var x509Stores = Type.GetType("Mono.Security.X509.X509Stores, Mono.Security");
                if (x509Stores != null)
                {
                    log.Info("Getting constructor for userStores");
                    // Takes the first non-public instance constructor. If there is none, the [0]
                    // index throws, and the catch makes Load return false before the null check is
                    // reached.
                    var storeConstructor = x509Stores.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)[0];
                    if (storeConstructor != null)
                    {
                        log.Info("Creating new instance of UserStore");
                        var dataPath = UnityEngine.Application.persistentDataPath;
                        // The constructor receives the folder path as its single argument.
                        var newUserStores = storeConstructor.Invoke(new string[] { System.IO.Path.Combine(dataPath, "cert") });
                        log.Info("Getting _userStore field");
                        var userStores = storeManager.GetField("_userStore", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                        if (userStores != null)
                        {
                            log.Info("Setting userStores to the streaming assets folder");
                            // _userStore is static, so SetValue takes null as its target. After
                            // this, current-user store access goes to the new instance built on
                            // the folder above.
                            userStores.SetValue(null, newUserStores);
                            // These calls must come after the replacement so the certificates land
                            // in the new stores. The first two go to the CertificateAuthority
                            // store and the third goes to Root.
                            AddToStore("Security/DigiCertHighAssuranceCA-3.crt", System.Security.Cryptography.X509Certificates.StoreName.CertificateAuthority);
                            AddToStore("Security/DigiCertCA-SHA2.crt", System.Security.Cryptography.X509Certificates.StoreName.CertificateAuthority);
                            AddToStore("Security/DigiCertHighAssuranceEVRootCA.crt", System.Security.Cryptography.X509Certificates.StoreName.Root);

                            var aes = System.Security.Cryptography.CryptoConfig.CreateFromName("System.Security.Cryptography.AesCryptoServiceProvider, System.Core");
                            if (aes != null)
                            {
                                log.Info("Created AES");
                                var paddingValProp = aes.GetType().GetField("PaddingValue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                if (paddingValProp != null)
                                {
                                    log.Info("Got padding Value");
                                    // The field is set on this one aes instance only.
                                    paddingValProp.SetValue(aes, System.Security.Cryptography.PaddingMode.None);
                                }
                            }

                            // True even if the AES provider or its PaddingValue field was not
                            // found.
                            return true;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            log.Error(e);
        }
        return false;
    }

    private static void AddToStore(string fileName, System.Security.Cryptography.X509Certificates.StoreName storeName)
    {
        log.Info("AddToStore - ", fileName, " to store ", storeName);
        log.Info("Loading root certificate from assets");
        // A missing asset gives null, and reading bytes on the next line then throws. That
        // exception leaves AddToStore and is caught in Load, which returns false.
        var rootCertAsset = (UnityEngine.TextAsset)UnityEngine.Resources.Load(fileName);
        log.Info("Creating X509 certificate from root cert bytes");
        var rootCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(rootCertAsset.bytes);
        log.Info("Creating root store for CurrentUser");
        var rootStore = new System.Security.Cryptography.X509Certificates.X509Store(storeName, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
        log.Info("Opening root store with ReadWrite permissions");
        rootStore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
        // Only Add is guarded. A failed add is logged locally and remotely, and the store is still
        // closed. Failures before this point escape to Load.
        try
        {
            log.Info("Adding root certificate to the store");
            rootStore.Add(rootCert);
        }
        catch(Exception ex)
        {
            log.Error("X509Loader::AddToStore failed adding ", fileName, " to store ", storeName, ". Exception: ", ex);
            log.Remote("CRITICAL.X509Loader.AddToStore", "X509Loader::AddToStore failed adding to store. Exception: ", ex);
        }
        log.Info("Closing the root store");
        rootStore.Close();
    }
}
