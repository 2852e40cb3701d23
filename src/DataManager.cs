/*
 * Serializes an object to JSON and writes it as one line into the Data folder, replacing the file
 * when fresh is true and appending otherwise.
 */
using System.IO;
using UnityEngine;

public class DataManager : MonoBehaviour
{
    // One JSON line a call, into Application.dataPath/Data/<file>.
    public void WriteToFile(string file, object data, bool fresh)
    {
        var path = Application.dataPath + "/Data/" + file;
        var line = JsonUtility.ToJson(data) + "\n";
        if (fresh)
            File.WriteAllText(path, line);
        else
            File.AppendAllText(path, line);
    }
}
