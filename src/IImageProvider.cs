using OpenCVForUnity.CoreModule;
using UnityEngine;

/// <summary>
/// 카메라 플러그인 클래스가 구현하는 인터페이스입니다.
/// </summary>
public interface IImageProvider
{
    /// <summary>
    /// 현재 프레임을 반환합니다.
    /// </summary>
    /// <param name="skipFrames">건너뛸 최대 프레임 수</param>
    Mat getImage(int skipFrames = 2);
    /// <summary>
    /// 장비와 연결을 종료합니다.
    /// </summary>
    void close();
    /// <summary>
    /// 자동 초점 설정
    /// </summary>
    /// <param name="value">사용 유무</param>
    bool SetAutoFocus(bool value);
    /// <summary>
    /// 자동 노출 설정
    /// </summary>
    /// <param name="value">사용 유무</param>
    bool SetAutoExposure(bool value);
    /// <summary>
    /// 자동 화이트 밸런스 설정
    /// </summary>
    /// <param name="value">사용 유무</param>
    bool SetAutoWhiteBalance(bool value);
    /// <summary>
    /// 밝기 파라미터 설정
    /// </summary>
    /// <param name="value">파라미터 값</param>
    bool SetBrightness(int value);
    /// <summary>
    /// 노출 파라미터 설정
    /// </summary>
    /// <param name="value">파라미터 값</param>
    bool SetExposure(int value);
    /// <summary>
    /// 게인 파라미터 설정
    /// </summary>
    /// <param name="value">파라미터 값</param>
    bool SetGain(int value);
    /// <summary>
    /// 초점 파라미터 설정
    /// </summary>
    /// <param name="value">파라미터 값</param>
    bool SetFocus(int value);
    /// <summary>
    /// 화이트 밸런스 파라미터 설정
    /// </summary>
    /// <param name="value">파라미터 값</param>
    bool SetWhiteBalance(int value);
    /// <summary>
    /// 초당 프레임
    /// </summary>
    int Fps { get; }
    /// <summary>
    /// 백엔드 아이디
    /// </summary>
    int BackendId { get; }
    /// <summary>
    /// 자동 노출 사용 여부
    /// </summary>
    bool UsesAutomaticExposure { get; }
    /// <summary>
    /// 카메라 컨트롤 요약
    /// </summary>
    string CameraControlSummary { get; }
    /// <summary>
    /// true 일 경우 이미지 수신이 일시 중지됩니다.
    /// </summary>
    bool PauseGrabbing { get; set; }

    /// <summary>
    /// 장비에서 현재 노출, 게인 및 밝기 파라미터를 가져옵니다.
    /// </summary>
    void GetCurrentParameters(out int exposure, out int gain, out int brightness);
    /// <summary>
    /// 현재 초점 및 화이트 밸런스 파라미터 가져오기
    /// </summary>
    void GetCurrentOpticalParameters(out int focus, out int whiteBalance);
    /// <summary>
    /// 현재 자동 초점 및 화이트 밸런스 상태 가져오기
    /// </summary>
    void GetCurrentAutomaticOpticalStates(out double autoFocus, out double autoWhiteBalance);
    /// <summary>
    /// 지원되지 않는 카메라 속성에 대한 확인
    /// </summary>
    /// <param name="propertyName">속성 명</param>
    bool IsCameraPropertyUnsupported(string propertyName);
    /// <summary>
    /// 카메라 매트릭스 및 왜곡 계수 행렬 읽기
    /// </summary>
    void GetCameraMatrix(out Mat camMatrix, out Mat distCoeff);
    /// <summary>
    /// 카메라 매트릭스 및 왜곡 계수 행렬 설정
    /// </summary>
    void SetCameraMatrix(Mat camMatrix, Mat distCoeffs);
}
