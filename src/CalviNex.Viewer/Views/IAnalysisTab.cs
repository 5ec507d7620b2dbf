using System;
using CalviNex.Core.Reading;

namespace CalviNex.Viewer.Views
{
    /// <summary>MDI 분석 창의 계약 — 창은 경계·캡션·닫힘을 맡고, 내용은 이 계약으로만 만납니다.</summary>
    internal interface IAnalysisTab : IDisposable
    {
        /// <summary>
        /// The channel this tab's content analyses. It is read-only through this contract.
        /// </summary>
        AnalysisChannel Channel { get; }
        /// <summary>하단 바에 보이는 한 줄.</summary>
        string StatusText { get; }
        /// <summary>상태가 바뀜.</summary>
        event EventHandler StateChanged;
        /// <summary>내용이 바뀜 — 탭 캡션/상태 바가 듣는다.</summary>
        event EventHandler Changed;
        /// <summary>데이터 폴더 지정.</summary>
        void SetDataFolder(string folder);
        /// <summary>테마 반영.</summary>
        void ApplyTheme(bool dark);
        /// <summary>UI 언어 바꿈에 따른 창 내 문구 갱신.</summary>
        void RefreshTexts();
    }
}
