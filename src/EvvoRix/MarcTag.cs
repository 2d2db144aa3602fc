/*
 * Models MARC fields: MarcSubtag pairs a one-character code with a value, and MarcTag is a list of
 * subtags with a three-character field code and two indicator characters. Parse turns a string
 * laid out as code, indicators and 0x1F-separated subtags into this structure, and Unparse writes
 * the same layout back. MarcTag's own modify flag is set by its Code and Inds setters and its Add
 * and Remove members, and each subtag's flag by Set; IsModify reports either, and ResetModify
 * clears both levels. Static helpers classify tag strings by their characters, and LinkTagToRec
 * unpacks fields embedded in a link field into a MarcRecord.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoRix
{
	public class MarcSubtag
	{
		private string code;
		private string val;
		private bool modify = false;
		public string Code { get { return code; } set { code = value; } }
		public string Val { get { return val; } set { val = value; } }
		/// <summary>
		/// Splits the assigned string into its first character as the code and the rest as the
		/// value. An empty string leaves the subtag unchanged.
		/// </summary>
		public string Item { get { return Code + Val; } set { if (value.Length > 0) { code = value.Substring(0, 1); val = value.Substring(1); } } }
		/// <summary>
		/// For example, "aTitle" gives code "a" and value "Title". An empty string gives code " "
		/// and value "".
		/// </summary>
		public MarcSubtag(string str)
		{
			code = " "; val = "";
			if (str.Length > 0)
			{
				code = str.Substring(0, 1);
				val = str.Substring(1);
			}
		}
		public MarcSubtag(string scode, string sval) 
		{
			code = " ";
			if (scode.Length > 0)
			{ code = scode.Substring(0, 1); }
			val = sval;
		}

		public override string ToString() { return Val; }
		public MarcSubtag Clone() { return new MarcSubtag(code, val); }

		/// <summary>
		/// Only Set raises the modify flag, and only when the value actually changes; assigning Val
		/// directly leaves the flag unset.
		/// </summary>
		public void Set(string val)
		{
			string v = Val;
			Val = val;
			if (Val != v) modify = true;
		}
		public bool IsModify() { return modify; }
		public void ResetModify() { modify = false; }
	}

	public class MarcTag : List<MarcSubtag>
	{
		/// <summary>
		/// This separator is what Parse splits on and what Unparse writes before each subtag.
		/// </summary>
		private const char dSubTag = (char)0x1f;	// остается разделитель в виде символа
		private string inds;
		public bool modify = false;

		// запись о теге: код плюс индексы
		private string code;

		public int SortIndex { get; set; }
		/// <summary>
		/// Always holds two characters: shorter input is padded with spaces and longer input is
		/// cut, so "1" becomes "1 ". Each setter here marks the tag modified, even when the value
		/// is unchanged.
		/// </summary>
		public string Inds { get { return inds; } set { inds = (value + "  ").Substring(0, 2); modify = true; } }
		public string Ind1 { get { return inds.Substring(0, 1); } set { inds = value.Substring(0, 1) + inds.Substring(1, 1); modify = true; } }
		public string Ind2 { get { return inds.Substring(1, 1); } set { inds = inds.Substring(0, 1) + value.Substring(0, 1); modify = true; } }
		/// <summary>
		/// A code shorter than three characters becomes empty, which IsNull then reports.
		/// </summary>
		public string Code { get { return code; } set { if (value.Length < 3) code = ""; else code = value.Substring(0, 3); modify = true; } }

		/// <summary>
		/// modify is reset last because the Code setter has just set it.
		/// </summary>
		public MarcTag() { Code = ""; inds = "  "; modify = false; }
		public MarcTag(string str) : this() { Parse(str); }
		/// <summary>
		/// Copies only the code and indicators, not the subtags. Because the setters run, the new
		/// tag starts marked modified.
		/// </summary>
		public MarcTag(MarcTag mt) : this() { Code = mt.Code; Inds = mt.Inds; }

		public bool IsEmpty() { return Count == 0; }
		public bool IsNull() { return tt.IsEmpty(Code); }
		//_______________ подтеги _________________

		public MarcSubtag GetMarcSubTag(char c) { return GetMarcSubTag(c.ToString()); }
		public MarcSubtag GetMarcSubTag(string c)
		{
			foreach (MarcSubtag mst in this)
			{
				if (mst.Code == c) return mst; 
			}
			return null;
		}
		public string GetSubTag(string c)
		{
			foreach (MarcSubtag mst in this)
			{
				if (mst.Code == c) return mst.Val;
			}
			return "";
		}
		public string GetSubTag(char c) { return GetSubTag(c.ToString()); }
		/// <summary>
		/// codes is a set of single characters. Results follow the subtag order in the tag, not the
		/// order in codes.
		/// </summary>
		public List<string> GetSubTags(string codes)
		{
			List<string> ret = new List<string>();
			foreach (MarcSubtag mst in this)
			{
				if (codes.IndexOf(mst.Code[0]) >= 0)
				{
					ret.Add(mst.Val);
				}
			}
			return ret;
		}
		//_______________ новый _________________

		public List<MarcSubtag> GetMarcSubTags(string codes)
		{
			List<MarcSubtag> ret = new List<MarcSubtag>();
			foreach (MarcSubtag mst in this)
			{
				if (codes.IndexOf(mst.Code[0]) >= 0)
				{
					ret.Add(mst);
				}
			}
			return ret;
		}

		// подтеги с заданными подтегами, склеенные
		public string GetSubTags(string codes, string sep) 
		{
			return tt.ToStr(GetSubTags(codes), sep);
		}

		//__________________ парсинг и анпарсинг ____________

		// разбирает строку и грузит ее в тег как запись
		public void Parse(string str)
		{
			Clear();
			int nLen = str.Length;
			// A string shorter than three characters leaves the tag emptied of subtags but keeps
			// its old code and indicators.
			if (nLen < 3) { return; };
			Code = str;
			// Everything after the code goes to Inds, whose setter keeps two characters and pads
			// shorter input with spaces.
			Inds = str.Substring(3);
			if (nLen <= 6) { return; };
			// Newlines count as subtag separators too. Subtags start at index 6, past the
			// separator at index 5. For example, "2001 " followed by 0x1F "aTitle" 0x1F "bNote"
			// gives code 200, indicators "1 ", and subtags a=Title and b=Note.
			str = str.Replace('\n', dSubTag);
			int nFrom;
			int nFind = 6; // начало подтегов, если они есть
			nFrom = 6;
			while (nFrom < nLen) {
				nFind = str.IndexOf(dSubTag, nFrom);
				// The last subtag runs to the end of the string. Two adjacent separators produce
				// an empty subtag with code " ".
				if (nFind == -1) nFind = nLen;

				// добавляем поле
				Add(new MarcSubtag(str.Substring(nFrom, nFind - nFrom)));

				nFrom = nFind + 1;
			} // конец while
		} // конец parse

		// возвращает запись поля в текстовой строке tag|inds$asubfield 
		public string Unparse()
		{
			// Produces the layout Parse reads, with the separator directly after the indicators at
			// index 5.
			string str = "" + Code + Inds;
			foreach (MarcSubtag ms in this)
			{
				str += dSubTag + ms.Item;
			}
			return str;
		}

		// добавление пары код + значение
		public void Add(string scode, string sval, bool bIgnoreEmpty = false) 
		{
			// With bIgnoreEmpty set, a value that tt.IsOff reports is skipped and the flag stays
			// untouched.
			if (bIgnoreEmpty && tt.IsOff(sval)) { return; }
			Add(new MarcSubtag(scode, sval)); 
			modify = true;
		}
		public void Add(char scode, string sval, bool bIgnoreEmpty = false) 
		{
			if (bIgnoreEmpty && tt.IsOff(sval)) { return; }
			Add(new MarcSubtag(scode.ToString(), sval));
			modify = true;
		}
		public void Add(string str) 
		{
			Add(new MarcSubtag(str)); 
			modify = true;
		}
		// удаление подтегов по типу $a, не глядя на индексы
		public bool Remove(string scode, bool bAll = false) 
		{
			// Without bAll the loop runs once and removes only the first match; with bAll it
			// repeats until no match remains. Returns whether anything was removed.
			bool bRez = false;
			do
			{
				int pos = FindIndex(x => x.Code == scode);
				if (pos < 0) break;
				RemoveAt(pos);
				bRez = true;
				modify = true;
			}
			while (bAll);
			return bRez;
		}
		public bool Remove(char scode, bool bAll = false) { return Remove(scode.ToString(), bAll); }
		public MarcSubtag DeleteSubtag(string scode) 
		{
			int pos = FindIndex(x => x.Code == scode);
            if (pos < 0) return null;
			MarcSubtag mst = this[pos];
			RemoveAt(pos);
			modify = true;
			return mst;
		}
		public string GetAndRemove(string scode) 
		{
			// Unlike GetSubTag, which returns "" for a missing code, this returns null.
			for (int i = 0; i < this.Count; i++) {
				if (this[i].Code == scode) { string val = this[i].Val; RemoveAt(i); modify = true; return val; }
			}
			return null;
		}
		public string GetAndRemove(char scode) { return GetAndRemove(scode.ToString()); }

		// если подтега еще нет - добавить, иначе заменить его на заданный
		public void SetSubTag(string scode, string sval)
		{
			// An empty value removes the first subtag with that code. Otherwise only the first
			// existing subtag is updated through Set, or a new one is appended if none exists.
			if (sval.Length == 0) { Remove(scode); return; }
			foreach (MarcSubtag mst in this)
			{
				if (mst.Code == scode) { mst.Set(sval); return; } 
			}
			Add(scode, sval);
		}
		// опустошение записи о поле с подтегами
		public void ClearTag() { Code = ""; inds = "  "; modify = false; Clear(); }

		public MarcSubtag GetAt(int nIndex) { return this[nIndex]; }

		//_______________ статичные функции _________________

		// является ли входная строка маркерной ? first 3 symbols be digits
		public static bool IsTag(string tag, bool bStrong = false)
		{
			// With bStrong the string must be exactly three characters long; otherwise only its
			// first three characters must be digits.
			if (bStrong && tag.Length != 3) return false;
			return (tag.Length >= 3 && char.IsNumber(tag, 0) && char.IsNumber(tag, 1) && char.IsNumber(tag, 2));
		}
		// является ли входная строка строкой подтегов ? first 3 symbols be digits, 4th be subtag code
		public static bool IsSubtag(string stag, bool bStrong = false)
		{
			if (bStrong && stag.Length != 4) return false;
			return (stag.Length >= 4 && char.IsNumber(stag, 0) && char.IsNumber(stag, 1) && char.IsNumber(stag, 2) && tt.IsSubtagCode(stag[3]));
		}
		// является ли входная строка строкой подтегов: все значения - цифры или строчные буквы
		public static bool IsSubtags(string str)
		{
			return str.All(x => char.IsNumber(x) || char.IsLower(x));
		}
		// проверки на типы тегов
		public static bool IsControlTag(string tag, bool bStrong = false)
		{
			if (bStrong && tag.Length != 3) return false;
			// A control tag is "00" followed by any digit.
			return (tag.Length >= 3 && tag[0] == '0' && tag[1] == '0' && char.IsNumber(tag, 2));
		}
		public static bool IsDataTag(string tag, bool bStrong = false)
		{
			if (bStrong && tag.Length != 3) return false;
			return (tag.Length >= 3 && IsTag(tag) && !IsControlTag(tag));
		}
		public static bool IsLinkTag(string tag, bool bStrong = false)
		{
			// Link tags are data tags numbered 400 to 499, and none exist while mf.MARC21 is set.
			if (mf.MARC21) return false;
			if (!IsDataTag(tag, bStrong)) return false;
			int i = tt.ToInt(tag, 0);
			if (i < 400 || i > 499) return false;
			return true;
		}
		// является ли tag линковкой подтега? код подтега за тегом, типа 422n, а не 42212a.
		// использовать только как проверку для первой вызывающей функции. 
		//или прозрачности ради вызывать парой с IsLinkTag
		public static bool IsLinkSubTag(string tag)
		{
			if (mf.MARC21) return false;
			// Expects exactly seven characters: a three-digit link tag followed by a
			// four-character subtag reference, as in "461200a", where "200a" must pass the strict
			// IsSubtag check.
			if (tag.Length != 7) return false;
			if (!IsLinkTag(tt.Left(tag, 3), true)) return false;
			if (!IsSubtag(tag.Substring(3, 4), true)) return false;
			return true;
		}

		//_______________ обработки записи _________________

		public string ToStr(string code, string sep)
		{
			List<string> subt = GetSubTags(code);
			return tt.ToStr(subt, sep);
		}
		// обрезка лишних пробелов в контенте
		public bool Trim()
		{
			bool bRez = false;
			foreach (MarcSubtag mst in this)
			{
				string s = mst.Val; s = s.Trim();
				if (s != mst.Val)
				{
					mst.Set(s);
					bRez = true;
				}
			}
			return bRez;
		}
		// выделяет код ссылочного тега
		public static string GetSubTagCode(string stag, bool LinkingTag)
		{
			if (LinkingTag)
			{
				// A linking reference is a '4', then five digits, then a digit or lowercase
				// letter, cut to seven characters. Otherwise a tag plus subtag code is cut to four
				// characters.
				if (stag.Length >= 7 &&
					stag[0] == '4' &&
					char.IsNumber(stag[1]) &&
					char.IsNumber(stag[2]) &&
					char.IsNumber(stag[3]) &&
					char.IsNumber(stag[4]) &&
					char.IsNumber(stag[5]) &&
					(char.IsNumber(stag[6]) || char.IsLower(stag[6])))
				{
					return tt.Left(stag, 7);
				}
			}
			else
			{
				if (IsSubtag(stag))
				{
					return tt.Left(stag, 4);
				}
			}
			return "";
		}

		public void SortSubtags()
		{
			// Empty subtags are removed first. The rest are ordered by code and value compared
			// together as one string.
			RemoveEmptySubtags();
			Sort((st1, st2) => st1.Item.CompareTo(st2.Item));
		}

		public void RemoveEmptySubtags()
		{
			// Iterates backward so that RemoveAt does not shift indexes still to be visited.
			for (int i = Count-1; i >= 0; i-- )
			{
				if (tt.IsEmpty(this[i].Val)) { RemoveAt(i); modify = true; }
			}
		}

		public MarcTag Clone()
		{
			MarcTag rez = new MarcTag(this);
			// Each subtag is cloned, so edits to the copy do not reach the original. The copy
			// starts marked modified.
			rez.AddRange(ConvertAll(x => x.Clone()));
			return rez;
		}

		// оставить рез копии только с подтегами изсписка. null - оставить все, вернуть копию
		public MarcTag Filter(string subtags)
		{
			MarcTag rez = Clone();
			if (tt.IsOff(subtags)) return rez;
			// subtags lists the codes to keep; subtags with any other code are removed.
			rez.RemoveAll(x => subtags.IndexOf(x.Code) < 0);
			return rez;
		}
		// оставить as is только с подтегами из списка. null - оставить все, просто вернуть себя
		public MarcTag FilterInternal(string subtags)
		{
			if (tt.IsOff(subtags)) return this;
			RemoveAll(x => subtags.IndexOf(x.Code) < 0);
			return this;
		}

		public MarcRecord LinkTagToRec()
		{
			MarcRecord rez = new MarcRecord();
			MarcTag ltag = null;
			foreach (MarcSubtag mst in this)
			{
				// Each $1 subtag of at least four characters starts a new embedded field: its
				// first three characters are the tag and the rest is the field data. Subtags
				// before the first such $1 are skipped, and later ones go into the current
				// embedded field.
				if (mst.Val.Length >=4 && mst.Code == "1")
				{
					string tag = tt.Left(mst.Val, 3);
					ltag = new MarcTag(tag);
					rez.AddTag(ltag);
					// Control fields keep the remaining text as subtag "0". Other fields take the
					// fourth and fifth characters as indicators, so "2001 " gives tag 200 with
					// indicators "1" and " ".
					if (IsControlTag(tag))
					{
						ltag.Add("0", mst.Val.Substring(3));
					}
					else
					{
						ltag.Ind1 = mst.Val.Substring(3, 1);
						if (mst.Val.Length > 4) { ltag.Ind2 = mst.Val.Substring(4, 1); }
					}
				}
				else if (ltag != null) { ltag.Add(mst.Item); }
			}
			return rez;
		}

		public bool IsModify()
		{
			if (modify) return true;
			// A tag also counts as modified when any of its subtags was changed through Set.
			return !(Find(x => x.IsModify()) == null); // в поле одна подпись изменена
		}
		public void ResetModify()
		{
			modify = false;
			foreach(MarcSubtag msub in this) { msub.ResetModify(); }
		}

		public override string ToString()
		{
			return tt.ToStr(ConvertAll( x => x.Code + x.Val ), "\n");
		}

        public void Norm()
        {
            for (var i = Count - 1; i >= 0; i--)
            {
                // Scans backward and drops subtags whose value IsOff reports. Unlike
                // RemoveEmptySubtags, it leaves the modify flag as it is.
                if (this[i].Val.IsOff()) { RemoveAt(i); }
            }
        }
	} // end MarcTag.cs: MarcSubtag, MarcTag

}
