using System;
using System.IO;
using System.Collections.Generic;

namespace EvvoRix
{
	/// <summary>
	/// Коллекция описаний ini-файлов
	/// </summary>
	public class IniFiles
	{
		/// <summary>
		/// One cache serves every file, keyed by name without ".ini", and is shared under LockObj.
		/// </summary>
		public IniFiles(){ 
			dFiles = new Dictionary<string,Dictionary<string,Dictionary<string,string>>>();
			LockObj = new object();
		}

		public string IniPath { get; set; }

		/// <summary>
		/// Получить список секций ini-файла
		/// </summary>
		/// <param name="file">Название файла, без расширения, код файла чувствителен к регистру</param>
		/// <returns>Список секций</returns>
		public List<string> GetSectionList(string file)
		{
			var slst=new List<string>();
			var d=Load(file);
			if (d==null) return slst;
			
			var k=d.Keys;
			if (k==null) return slst;
			foreach(var s in k) slst.Add(s);
			slst.Sort();
			return slst;
		}

		/// <summary>
		/// Получить строковый параметр из ini-файла
		/// </summary>
		/// <param name="file">Название файла, без расширения, код файла чувствителен к регистру</param>
		/// <param name="section">Название секции</param>
		/// <param name="param">Название параметра</param>
		/// <param name="defaultValue">Значени, возвращаемое если ключ не найден</param>
		/// <returns>Значение параметра</returns>
		public string GetString(string file, string section, string param, string defaultValue = "")
		{
			if(file==null || section ==null || param==null) return defaultValue;
			var d = Load(file);
			if(d==null) return defaultValue;

			Dictionary<string,string> ds;
			// Sections and keys are matched case-sensitively.
			if(!d.TryGetValue(section, out ds)) return defaultValue;
			string s;
			if(!ds.TryGetValue(param, out s)) return defaultValue;
			return s;
		}

		/// <summary>
		/// Получить целый параметр в из ini-файла
		/// </summary>
		/// <param name="file">Название файла, без расширения, код файла чувствителен к регистру</param>
		/// <param name="section">Название секции</param>
		/// <param name="param">Название параметра</param>
		/// <param name="defaultValue">Значение по умолчанию, если ключ не найден</param>
		/// <returns>Значение параметра</returns>
		public int GetInt(string file, string section, string param, int defaultValue = -1)
		{
			var s=GetString(file,section,param, "");
			int x;
			// Missing, empty or non-numeric values give defaultValue, which is -1 unless given.
			if(!int.TryParse(s, out x)) return defaultValue;
			return x;
		}

		/// <summary>
		/// Получить логический параметр из ini-файла
		/// </summary>
		/// <param name="file">Название файла, без расширения, код файла чувствителен к регистру</param>
		/// <param name="section">Название секции</param>
		/// <param name="param">Название параметра</param>
		/// <param name="defaultValue">Значение по умолчанию, если ключ не найден</param>
		/// <returns>Значение параметра</returns>
		public bool GetBool(string file, string section, string param, bool defaultValue=false)
		{
			var s=GetString(file,section,param,"");
			if (string.IsNullOrEmpty(s)) return defaultValue;
            // "true" and "yes" in any case, and "1", give true. Any other non-empty text gives
            // false, not defaultValue.
            if (s.ToLower() == "true" || s.ToLower() == "yes" || s == "1") return true;
			return false;
		}

		public System.DateTime GetDate(string file, string section, string param)
		{
			var s = GetString(file, section, param, "");
            return tt.ParseDate(s);
		}

		Dictionary<string, Dictionary<string, Dictionary<string, string>>> dFiles { get; set; }

		/// <summary>
		/// Загрузка ini-файла в коллекцию
		/// </summary>
		/// <param name="fileName">Имя файла, если с расширением (*.ini) то без расширения, код файла чувствителен к регистру</param>
		/// <returns>Коллекция Dictionary&lt;string, Dictionary&lt;string, string&gt;&gt;</returns>
		public Dictionary<string, Dictionary<string, string>> Load(string fileName)
		{
			// The whole load, file reading included, runs under the lock. Nothing in this class
			// removes a cached entry, so edits to a file after its first load are not seen.
			lock (LockObj) {

				// "Main.ini" and "Main" share one cache entry, while the rest of the name stays
				// case-sensitive.
				if (fileName.Length>4 && fileName.Substring(fileName.Length-4).ToLower()==".ini")
					fileName=fileName.Substring(0,fileName.Length-4);

				if (dFiles.ContainsKey(fileName)) return dFiles[fileName];

				var s1=Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ini", fileName + ".ini");
				// A missing or empty file returns null and is not cached, so every later call
				// looks on disk again.
				if (!File.Exists(s1)) return null;
				var LinesFile=File.ReadAllLines(s1);
				if(LinesFile.Length==0) return null;

				// Keys before the first section header go into this dictionary, which is never
				// added to dFile, so they are dropped.
				var dSection=new Dictionary<string,string>();
				var dFile=new Dictionary<string, Dictionary<string,string>>();
				dFiles.Add(fileName, dFile);

				foreach (var line in LinesFile) {
					// "[]" is not a header. A repeated section name replaces the earlier section
					// with a new, empty one.
					if (line.Length>2 && line[0]=='[' && line[line.Length-1]==']') {	// начало секции
						var section=line.Substring(1, line.Length-2);				// получаем имя секции
						dSection=new Dictionary<string, string>();					// создаем словарь секции
						dFile[section]=dSection;
					}
					else if (line.Length>0 && char.IsLetterOrDigit(line[0])) {			// читаем параметры секции
						string param, value;
						tt.Div(line, out param, out value, "=");
						// "key=" with no value is not stored, so readers get their default. A
						// repeated key keeps the last value.
						if (!tt.IsEmpty(value)) dSection[param] = value;				// заносим параметр в текущую секцию
					}
				}
				return dFile;
            }
}

		object LockObj;
	}
}
